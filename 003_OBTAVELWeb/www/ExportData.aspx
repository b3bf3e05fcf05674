<%@ Page Language="C#" Inherits="OBTAVEL.Web.ExportData" %>
