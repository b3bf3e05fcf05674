<%@ Page Language="C#" Inherits="OBTAVEL.Web.LoginForm" %>
