<%@ Page Language="C#" AutoEventWireup="true" Inherits="ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages.ManageExtensions, ESRI.ArcGIS.Mapping.SharePoint" DynamicMasterPageFile="~masterurl/default.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
    <asp:Literal ID="ltPageTitle" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_ManageExtentions%>" />
</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
    <asp:Literal ID="ltPageTitleInTitleArea" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_ManageExtentions%>" />
</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:HiddenField ID="hdnConfigurationSettings" runat="server" />
    <asp:HiddenField ID="hdnExtensionFromAddress" runat="server" />
    <asp:HiddenField ID="hdnErrorMsg" runat="server" />
    <p id="errorMsg" style="color: #c00"></p>
    <p><label for="<%= fileUpload.ClientID %>">Extension pack (.zip)</label> <asp:FileUpload ID="fileUpload" runat="server" /></p>
    <p><label for="extensionAddress">or the address of the extension's folder</label> <input type="text" id="extensionAddress" size="70" />
       <select id="extensionSource"><option value="web">on a web server</option><option value="sharepoint">in this site</option></select></p>
    <asp:Button ID="fromAddress" runat="server" Text="Add" OnClientClick="return addFromAddress();" />
    <script type="text/javascript">
        // The address goes to the page as the URL-encoded JSON {"url":..., "source":...} it reads
        // from hdnExtensionFromAddress; the error of the last post is shown from hdnErrorMsg.
        function addFromAddress() {
            var url = document.getElementById('extensionAddress').value;
            document.getElementById('<%= hdnExtensionFromAddress.ClientID %>').value = url ? encodeURIComponent(JSON.stringify({ url: url, source: document.getElementById('extensionSource').value })) : '';
            return true;
        }
        document.getElementById('errorMsg').textContent = document.getElementById('<%= hdnErrorMsg.ClientID %>').value;
    </script>
</asp:Content>
