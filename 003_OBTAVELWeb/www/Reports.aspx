<%@ Page Language="C#" Inherits="OBTAVEL.Web.Reports" %>
