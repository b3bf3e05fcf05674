<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterReports" %>
