<%@ Page Language="C#" Inherits="OBTAVEL.Web.ScanDocs" %>
