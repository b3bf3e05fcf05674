<%@ Page Language="C#" Inherits="OBTAVEL.Web.About" %>
