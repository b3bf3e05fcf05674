<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterX" %>
