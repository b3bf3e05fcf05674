<%@ Page Language="C#" Inherits="OBTAVEL.Web.CustomizeForm" %>
