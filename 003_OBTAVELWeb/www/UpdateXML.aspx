<%@ Page Language="C#" Inherits="OBTAVEL.Web.UpdateXML" %>
