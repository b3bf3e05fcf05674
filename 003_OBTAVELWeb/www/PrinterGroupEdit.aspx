<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrinterGroupEdit" %>
