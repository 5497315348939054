<%@ Page Language="C#" Inherits="SharePointHost.WorkflowSettings, SharePointHost" %>
