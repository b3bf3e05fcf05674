<%@ Page Language="C#" Inherits="OBTAVEL.Web.Schedule" %>
