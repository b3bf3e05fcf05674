<%@ Page Language="C#" Inherits="OBTAVEL.Web.Printer1" %>
