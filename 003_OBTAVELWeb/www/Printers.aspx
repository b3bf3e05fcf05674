<%@ Page Language="C#" Inherits="OBTAVEL.Web.Printers" %>
