<%@ Page Language="C#" Inherits="OBTAVEL.Web.DesktopAgents" %>
