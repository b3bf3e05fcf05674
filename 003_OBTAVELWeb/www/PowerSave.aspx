<%@ Page Language="C#" Inherits="OBTAVEL.Web.PowerSave" %>
