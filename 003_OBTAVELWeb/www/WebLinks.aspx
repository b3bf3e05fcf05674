<%@ Page Language="C#" Inherits="OBTAVEL.Web.WebLinks" %>
