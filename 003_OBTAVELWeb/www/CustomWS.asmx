<%@ WebService Language="C#" Class="OBTAVEL.Web.CustomWebService" %>
