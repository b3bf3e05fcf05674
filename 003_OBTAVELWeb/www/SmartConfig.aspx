<%@ Page Language="C#" Inherits="OBTAVEL.Web.SmartConfig" %>
