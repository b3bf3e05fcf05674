<%@ Page Language="C#" Inherits="OBTAVEL.Web.MeterReading" %>
