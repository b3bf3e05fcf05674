<%@ Page Language="C#" Inherits="OBTAVEL.Web.DDHelp" %>
