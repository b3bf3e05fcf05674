<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigureReports" %>
