<%@ Page Language="C#" Inherits="OBTAVEL.Web.UserDisabled" %>
