<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigIpAddress" %>
