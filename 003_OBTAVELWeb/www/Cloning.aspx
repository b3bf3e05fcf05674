<%@ Page Language="C#" Inherits="OBTAVEL.Web.Cloning" %>
