<%@ Page Language="C#" Inherits="OBTAVEL.Web.Translate" %>
