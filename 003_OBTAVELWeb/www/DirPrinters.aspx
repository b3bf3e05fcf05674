<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirPrinters" %>
