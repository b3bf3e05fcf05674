<%@ Page Language="C#" Inherits="OBTAVEL.Web.OrderSupplies" %>
