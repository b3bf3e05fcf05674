<%@ Page Language="C#" Inherits="OBTAVEL.Web.GroupConfig" %>
