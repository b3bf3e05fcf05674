<%@ Page Language="C#" Inherits="OBTAVEL.Web.PrintersLog" %>
