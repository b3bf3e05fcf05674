<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigureDevices" %>
