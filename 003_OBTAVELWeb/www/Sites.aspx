<%@ Page Language="C#" Inherits="OBTAVEL.Web.Sites" %>
