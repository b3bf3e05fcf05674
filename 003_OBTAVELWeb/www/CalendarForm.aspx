<%@ Page Language="C#" Inherits="OBTAVEL.Web.CalendarForm" %>
