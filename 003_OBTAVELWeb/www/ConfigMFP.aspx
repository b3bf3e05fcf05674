<%@ Page Language="C#" Inherits="OBTAVEL.Web.ConfigMFP" %>
