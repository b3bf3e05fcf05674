<%@ Page Language="C#" Inherits="OBTAVEL.Web.MapShow" %>
