<%@ Page Language="C#" Inherits="OBTAVEL.Web.ColorControl" %>
