<%@ Page Language="C#" Inherits="OBTAVEL.Web.UserForm" %>
