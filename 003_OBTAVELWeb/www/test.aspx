<%@ Page Language="C#" Inherits="OBTAVEL.Web.test" %>
