<%@ Page Language="C#" Inherits="OBTAVEL.Web.PJLdata" ValidateRequest="false" %>
<%-- by hand: the agent posts its printers' data as XML (xmldata), which request validation would refuse --%>
