<%@ Page Language="C#" Inherits="OBTAVEL.Web.LogoutSave" %>
