<%@ Page Language="C#" Inherits="OBTAVEL.Web.MapLocateSave" %>
