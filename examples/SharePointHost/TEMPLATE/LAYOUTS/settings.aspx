<%@ Page Language="C#" Inherits="SharePointHost.SiteSettings, SharePointHost" %>
