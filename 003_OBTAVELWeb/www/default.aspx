<%@ Page Language="C#" Inherits="OBTAVEL.Web._default" %>
