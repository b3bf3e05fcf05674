<%@ Page Language="C#" Inherits="OBTAVEL.Web.ReportProperties" %>
