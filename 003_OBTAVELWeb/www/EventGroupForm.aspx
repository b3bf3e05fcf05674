<%@ Page Language="C#" Inherits="OBTAVEL.Web.EventGroupForm" %>
