<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigTimeout" %>
