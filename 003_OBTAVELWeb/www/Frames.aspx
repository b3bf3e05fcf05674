<%@ Page Language="C#" Inherits="OBTAVEL.Web.Frames" %>
