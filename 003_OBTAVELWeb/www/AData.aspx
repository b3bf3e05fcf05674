<%@ Page Language="C#" Inherits="OBTAVEL.Web.AData" %>
