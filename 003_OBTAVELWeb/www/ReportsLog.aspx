<%@ Page Language="C#" Inherits="OBTAVEL.Web.ReportsLog" %>
