<%@ Page Language="C#" Inherits="OBTAVEL.Web.POS" %>
