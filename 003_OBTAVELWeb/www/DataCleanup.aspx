<%@ Page Language="C#" Inherits="OBTAVEL.Web.DataCleanup" %>
