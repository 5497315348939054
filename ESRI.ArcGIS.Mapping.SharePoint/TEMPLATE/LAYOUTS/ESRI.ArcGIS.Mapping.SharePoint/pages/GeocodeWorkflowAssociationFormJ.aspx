<%@ Page Language="C#" AutoEventWireup="true" Inherits="ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages.GeocodeWorkflowAssociationFormJ, ESRI.ArcGIS.Mapping.SharePoint" DynamicMasterPageFile="~masterurl/default.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
    <asp:Literal ID="ltPageTitle" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_EsriMapsLocateWorkflow%>" />
</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
    <asp:Literal ID="ltPageTitleInTitleArea" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_EsriMapsLocateWorkflow%>" />
</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:PlaceHolder ID="iframeDiv" runat="server" />
    <asp:HiddenField ID="hdnSharePointListFields" runat="server" />
    <asp:HiddenField ID="hdnAssociationData" runat="server" />
    <asp:HiddenField ID="hdnLocationFieldConfiguration" runat="server" />
    <asp:HiddenField ID="hdnDataEnrichmentParameter" runat="server" />
    <asp:Button ID="OK" runat="server" Text="OK" OnClick="Ok_Click" style="display: none" />
</asp:Content>
