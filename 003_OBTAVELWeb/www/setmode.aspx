<%@ Page Language="C#" Inherits="setmode" %>
