<%@ Page Language="C#" Inherits="OBTAVEL.Web.StatusCodes" %>
