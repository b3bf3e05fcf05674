<%@ WebService Language="C#" Class="OBTAVEL.Web.DPSV" %>
