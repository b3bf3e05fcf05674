<%@ Page Language="C#" Inherits="OBTAVEL.Web.ClearCache" %>
