<%@ Page Language="C#" Inherits="OBTAVEL.Web.SuppliesLevels" %>
