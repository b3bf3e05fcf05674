<%@ Page Language="C#" Inherits="OBTAVEL.Web.LoginLog" %>
