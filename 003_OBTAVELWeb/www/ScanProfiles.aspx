<%@ Page Language="C#" Inherits="OBTAVEL.Web.ScanProfiles" %>
