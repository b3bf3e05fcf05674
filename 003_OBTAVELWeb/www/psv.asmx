<%@ WebService Language="C#" Class="OBTAVEL.Web.PSV_WS" %>
