<%@ Page Language="C#" Inherits="OBTAVEL.Web.MaintForm" %>
