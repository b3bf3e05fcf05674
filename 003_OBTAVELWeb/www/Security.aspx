<%@ Page Language="C#" Inherits="OBTAVEL.Web.Security" %>
