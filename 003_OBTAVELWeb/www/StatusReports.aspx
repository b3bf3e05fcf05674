<%@ Page Language="C#" Inherits="OBTAVEL.Web.StatusReports" %>
