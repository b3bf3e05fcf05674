<%@ Page Language="C#" Inherits="OBTAVEL.Web.DPrint" %>
