<%@ Page Language="C#" Inherits="OBTAVEL.Web.UserGroupForm" %>
