<%@ Page Language="C#" Inherits="OBTAVEL.Web.Scheduling" %>
