<%@ Page Language="C#" Inherits="OBTAVEL.Web.AddPrinterToGroup" %>
