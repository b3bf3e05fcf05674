<%@ Page Language="C#" Inherits="OBTAVEL.Web.Dashboard" %>
