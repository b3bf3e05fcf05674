<%@ Page Language="C#" Inherits="OBTAVEL.Web.ExportImport" %>
