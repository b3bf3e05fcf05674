<%@ Page Language="C#" Inherits="OBTAVEL.Web.Features" %>
