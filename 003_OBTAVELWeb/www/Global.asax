<%@ Application Language="C#" Inherits="OBTAVEL.Web.Global" %>
