<%@ Page Language="C#" Inherits="OBTAVEL.Web.Help2" %>
