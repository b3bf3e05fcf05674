<%@ Page Language="C#" Inherits="OBTAVEL.Web.SuppliesForm" %>
