<%@ Page Language="C#" Inherits="OBTAVEL.Web.MaintList" %>
