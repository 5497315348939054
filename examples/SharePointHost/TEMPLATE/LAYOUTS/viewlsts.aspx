<%@ Page Language="C#" Inherits="SharePointHost.ListsPage, SharePointHost" %>
