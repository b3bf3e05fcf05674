<%@ Page Language="C#" Inherits="OBTAVEL.Web.MFPConfig" %>
