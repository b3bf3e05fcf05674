<%@ Page Language="C#" Inherits="OBTAVEL.Web.ScheduleLogs" %>
