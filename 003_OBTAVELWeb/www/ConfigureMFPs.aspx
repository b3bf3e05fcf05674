<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigureMFPs" %>
