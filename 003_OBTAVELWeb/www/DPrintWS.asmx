<%@ WebService Language="C#" Class="OBTAVEL.Web.DPrintWS" %>
