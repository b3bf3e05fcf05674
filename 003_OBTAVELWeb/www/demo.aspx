<%@ Page Language="C#" Inherits="OBTAVEL.Web.Demo" %>
