<%@ Page Language="C#" Inherits="OBTAVEL.Web.ReportsVal" %>
