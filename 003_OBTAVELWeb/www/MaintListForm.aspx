<%@ Page Language="C#" Inherits="OBTAVEL.Web.MaintListForm" %>
