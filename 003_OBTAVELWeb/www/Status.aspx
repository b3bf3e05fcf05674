<%@ Page Language="C#" Inherits="OBTAVEL.Web.Status" %>
