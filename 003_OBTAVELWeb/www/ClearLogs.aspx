<%@ Page Language="C#" Inherits="OBTAVEL.Web.ClearLogs" %>
