<%@ Page Language="C#" Inherits="OBTAVEL.Web.Img" %>
