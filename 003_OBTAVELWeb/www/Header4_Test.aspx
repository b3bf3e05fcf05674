<%@ Page Language="C#" Inherits="OBTAVEL.Web.Header4_Test" %>
