<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigStaticIP" %>
