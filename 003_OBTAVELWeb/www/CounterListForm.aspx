<%@ Page Language="C#" Inherits="OBTAVEL.Web.CounterListForm" %>
