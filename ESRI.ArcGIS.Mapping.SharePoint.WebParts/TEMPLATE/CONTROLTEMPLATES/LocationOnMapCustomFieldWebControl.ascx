<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Assembly="Microsoft.SharePoint" Namespace="Microsoft.SharePoint.WebControls" %>
<SharePoint:RenderingTemplate ID="LocationOnMapCustomFieldWebControl" runat="server">
  <Template>
    <asp:HiddenField ID="locationOnMapHiddenField" runat="server" />
    <asp:HiddenField ID="closeAssociatedTaskHiddenField" runat="server" />
    <asp:HiddenField ID="addressHiddenField" runat="server" />
    <iframe id="locationOnMapWidgetHost" runat="server" frameborder="0" scrolling="no"></iframe>
  </Template>
</SharePoint:RenderingTemplate>
