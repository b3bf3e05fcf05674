<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterEdit" %>
