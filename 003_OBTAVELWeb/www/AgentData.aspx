<%@ Page Language="C#" Inherits="OBTAVEL.Web.AgentData" %>
