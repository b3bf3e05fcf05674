<%@ Page Language="C#" Inherits="OBTAVEL.Web.UsageReportFeature" %>
