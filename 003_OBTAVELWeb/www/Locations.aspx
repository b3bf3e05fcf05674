<%@ Page Language="C#" Inherits="OBTAVEL.Web.Locations" %>
