<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterGroups" %>
