<%@ Page Language="C#" Inherits="OBTAVEL.Web.EventAdd" %>
