<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterForm" %>
