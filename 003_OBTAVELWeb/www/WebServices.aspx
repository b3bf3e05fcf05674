<%@ Page Language="C#" Inherits="OBTAVEL.Web.WebServices" %>
