<%@ Page Language="C#" Inherits="OBTAVEL.Web.RSS" %>
