<%@ Page Language="C#" Inherits="OBTAVEL.Web.PJLdata" %>
