<%@ Page Language="C#" Inherits="OBTAVEL.Web.DPSVclient" %>
