<%@ Page Language="C#" Inherits="OBTAVEL.Web.Default2" %>
