<%@ Page Language="C#" Inherits="OBTAVEL.Web.TonerChangesReport" %>
