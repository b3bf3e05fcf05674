<%@ Page Language="C#" Inherits="OBTAVEL.Web.LanguageForm" %>
