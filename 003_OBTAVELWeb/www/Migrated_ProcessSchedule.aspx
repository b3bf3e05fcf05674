<%@ Page Language="C#" Inherits="OBTAVEL.Web.Migrated_ProcessSchedule" %>
