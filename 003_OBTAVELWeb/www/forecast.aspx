<%@ Page Language="C#" Inherits="OBTAVEL.Web.Forecast" %>
