<%@ Page Language="C#" Inherits="SharePointHost.ItemForm, SharePointHost" %>
