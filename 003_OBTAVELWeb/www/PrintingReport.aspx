<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrintingReport" %>
