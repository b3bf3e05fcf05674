<%@ Page Language="C#" Inherits="OBTAVEL.Web.OutputMan" %>
