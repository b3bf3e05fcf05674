<%@ Page Language="C#" Inherits="OBTAVEL.Web.Agent1" %>
