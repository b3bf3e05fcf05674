<%@ Page Language="C#" Inherits="OBTAVEL.Web.P9100PJL" %>
