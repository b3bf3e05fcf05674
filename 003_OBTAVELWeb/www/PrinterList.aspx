<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterList" %>
