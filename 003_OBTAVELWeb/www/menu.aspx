<%@ Page Language="C#" Inherits="OBTAVEL.Web.Menu" %>
