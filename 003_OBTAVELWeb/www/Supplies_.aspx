<%@ Page Language="C#" Inherits="OBTAVEL.Web.Supplies_" %>
