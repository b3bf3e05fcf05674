<%@ Page Language="C#" Inherits="OBTAVEL.Web.PasswordForm" %>
