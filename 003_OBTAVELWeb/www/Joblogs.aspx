<%@ Page Language="C#" Inherits="OBTAVEL.Web.JobLogs" %>
