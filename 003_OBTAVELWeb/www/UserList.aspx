<%@ Page Language="C#" Inherits="OBTAVEL.Web.UserList" %>
