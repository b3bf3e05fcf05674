<%@ Page Language="C#" Inherits="OBTAVEL.Web.Discovery" %>
