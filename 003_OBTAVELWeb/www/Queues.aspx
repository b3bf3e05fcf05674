<%@ Page Language="C#" Inherits="OBTAVEL.Web.Queues" %>
