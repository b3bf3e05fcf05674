<%@ Page Language="C#" Inherits="OBTAVEL.Web.Start" %>
