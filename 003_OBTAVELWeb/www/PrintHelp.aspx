<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrintHelp" %>
