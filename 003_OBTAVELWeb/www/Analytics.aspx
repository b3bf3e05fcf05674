<%@ Page Language="C#" Inherits="OBTAVEL.Web.Analytics" %>
