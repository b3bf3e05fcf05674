<%@ Page Language="C#" Inherits="OBTAVEL.Web.EventForm" %>
