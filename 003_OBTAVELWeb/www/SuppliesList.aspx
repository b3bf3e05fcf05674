<%@ Page Language="C#" Inherits="OBTAVEL.Web.SuppliesList" %>
