<%@ Page Language="C#" Inherits="OBTAVEL.Web.AlertList" %>
