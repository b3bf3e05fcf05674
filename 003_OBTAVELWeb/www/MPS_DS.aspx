<%@ Page Language="C#" Inherits="OBTAVEL.Web.MPS_DS" %>
