<%@ Page Language="C#" Inherits="OBTAVEL.Web.ShowDemo" %>
