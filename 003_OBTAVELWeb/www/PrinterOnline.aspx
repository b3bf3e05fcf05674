<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterOnline" %>
