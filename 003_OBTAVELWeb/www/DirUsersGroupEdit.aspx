<%@ Page Language="C#" Inherits="OBTAVEL.Web.DirUsersGroupEdit" %>
