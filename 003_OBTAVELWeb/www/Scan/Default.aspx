<%@ Page Language="C#" Inherits="OBTAVEL.Web.Scan._default" %>
