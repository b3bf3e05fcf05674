<%@ Page Language="C#" Inherits="OBTAVEL.Web.CustomWS" %>
