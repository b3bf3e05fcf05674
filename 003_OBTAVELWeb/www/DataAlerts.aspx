<%@ Page Language="C#" Inherits="OBTAVEL.Web.DataAlerts" %>
