<%@ Page Language="C#" Inherits="OBTAVEL.Web.DataService" %>
