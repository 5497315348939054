<%@ Page Language="C#" AutoEventWireup="true" Inherits="ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages.ConfigureApplication, ESRI.ArcGIS.Mapping.SharePoint" DynamicMasterPageFile="~masterurl/default.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
    <asp:Literal ID="ltPageTitle" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_AppConfiguration%>" />
</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
    <asp:Literal ID="ltPageTitleInTitleArea" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_AppConfiguration%>" />
</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:HiddenField ID="hdnAllowSignInOverHttpProxy" runat="server" />
</asp:Content>
