<%@ Page Language="C#" Inherits="OBTAVEL.Web.Header" %>
