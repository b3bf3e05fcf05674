<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterConfig" %>
