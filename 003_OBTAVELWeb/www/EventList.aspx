<%@ Page Language="C#" Inherits="OBTAVEL.Web.EventList" %>
