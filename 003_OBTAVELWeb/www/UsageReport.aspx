<%@ Page Language="C#" Inherits="OBTAVEL.Web.UsageReport" %>
