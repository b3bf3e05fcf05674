<%@ Page Language="C#" Inherits="OBTAVEL.Web.MapLocate" %>
