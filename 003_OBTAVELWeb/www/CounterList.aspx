<%@ Page Language="C#" Inherits="OBTAVEL.Web.CounterList" %>
