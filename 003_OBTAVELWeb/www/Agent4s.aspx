<%@ Page Language="C#" Inherits="OBTAVEL.Web.Agent4s" %>
