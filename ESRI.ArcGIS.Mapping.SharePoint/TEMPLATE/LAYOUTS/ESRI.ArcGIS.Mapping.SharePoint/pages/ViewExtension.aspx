<%@ Page Language="C#" AutoEventWireup="true" Inherits="ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages.ViewExtension, ESRI.ArcGIS.Mapping.SharePoint" DynamicMasterPageFile="~masterurl/default.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
    <asp:Literal ID="ltPageTitle" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_ViewExtensions%>" />
</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
    <asp:Literal ID="ltPageTitleInTitleArea" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_ViewExtensions%>" />
</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <% if (Request.QueryString["ExtensionAdded"] == "true") { %><p>The extension has been added.</p><% } %>
    <p>Name: <%: Request.QueryString["ExtensionName"] %></p>
    <p>Address: <%: Request.QueryString["ExtensionUrl"] %></p>
</asp:Content>
