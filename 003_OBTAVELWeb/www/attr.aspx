<%@ Page Language="C#" Inherits="OBTAVEL.Web.Attr" %>
