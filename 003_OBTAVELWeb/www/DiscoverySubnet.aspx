<%@ Page Language="C#" Inherits="OBTAVEL.Web.DiscoverySubnet" %>
