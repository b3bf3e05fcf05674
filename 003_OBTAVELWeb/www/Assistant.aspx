<%@ Page Language="C#" Inherits="OBTAVEL.Web.AssistantPage" %>
