<%@ WebService Language="C#" Class="OBTAVEL.Web.Agent" %>
