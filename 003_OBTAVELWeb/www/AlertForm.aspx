<%@ Page Language="C#" Inherits="OBTAVEL.Web.AlertForm" %>
