<%@ Page Language="C#" Inherits="OBTAVEL.Web.EventShow" %>
