<%@ Page Language="C#" Inherits="OBTAVEL.Web.UploadSave" %>
