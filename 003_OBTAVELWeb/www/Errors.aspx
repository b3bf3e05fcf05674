<%@ Page Language="C#" Inherits="OBTAVEL.Web.Errors" %>
