<%@ Page Language="C#" Inherits="OBTAVEL.Web.Archive" %>
