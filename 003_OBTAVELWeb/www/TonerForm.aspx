<%@ Page Language="C#" Inherits="OBTAVEL.Web.TonerForm" %>
