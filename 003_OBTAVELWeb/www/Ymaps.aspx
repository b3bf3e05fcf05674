<%@ Page Language="C#" Inherits="OBTAVEL.Web.Ymaps" %>
