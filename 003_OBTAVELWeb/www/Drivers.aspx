<%@ Page Language="C#" Inherits="Drivers" %>
