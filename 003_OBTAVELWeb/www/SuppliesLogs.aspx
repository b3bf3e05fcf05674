<%@ Page Language="C#" Inherits="OBTAVEL.Web.SuppliesLogs" %>
