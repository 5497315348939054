<%@ Control Language="C#" Inherits="ESRI.ArcGIS.Mapping.SharePoint.WebParts.LocationOnMapCustomFieldEditorControl, ESRI.ArcGIS.Mapping.SharePoint.WebParts" %>
<asp:HiddenField ID="hdnLocationFieldConfiguration" runat="server" />
<iframe id="locationOnMapWidgetEditHost" runat="server" frameborder="0" scrolling="no" style="width:100%;height:600px"></iframe>
