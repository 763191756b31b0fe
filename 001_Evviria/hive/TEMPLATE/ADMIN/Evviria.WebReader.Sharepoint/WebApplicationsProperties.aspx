<%@ Page Language="C#" AutoEventWireup="true" Inherits="Evviria.WebReader.Sharepoint.Admin.WebApplicationsProperties, Evviria.WebReader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>Evviria Web Reader Web Application Settings</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Evviria Web Reader Web Application Settings" /></h2>
        <h3><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Watermark" /></h3>
        <asp:CheckBox ID="CB_Addwatermark" runat="server" Text="Add a watermark" /><br />
        <asp:RadioButton ID="RB_StaticWatermark" runat="server" GroupName="WatermarkType" Text="Static text" />
        <asp:TextBox ID="TB_Staticwatermark" runat="server" /><br />
        <asp:RadioButton ID="RB_DynamicWatermarkAccount" runat="server" GroupName="WatermarkType" Text="User account" /><br />
        <asp:RadioButton ID="RB_DynamicWatermarkDate" runat="server" GroupName="WatermarkType" Text="Date" /><br />
        <asp:RadioButton ID="RB_DynamicWatermarkIp" runat="server" GroupName="WatermarkType" Text="IP address" />
        <table>
            <tr><td>Font</td><td><asp:DropDownList ID="DDL_WatermarkMoreContent_Font" runat="server" /></td></tr>
            <tr><td>Font size</td><td><asp:TextBox ID="TB_WatermarkMoreContent_FontSize" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_FontSize" runat="server" ControlToValidate="TB_WatermarkMoreContent_FontSize" /></td></tr>
            <tr><td>Rotation</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Rotation" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_Rotation" runat="server" ControlToValidate="TB_WatermarkMoreContent_Rotation" /></td></tr>
            <tr><td>Color (RGBA hex)</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Color" runat="server" /></td></tr>
            <tr><td>Scaling</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Scaling" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_Scaling" runat="server" ControlToValidate="TB_WatermarkMoreContent_Scaling" /></td></tr>
        </table>
        <h3>Viewer features</h3>
        <asp:CheckBox ID="CB_AnnotationSupported" runat="server" Text="Annotations" /><br />
        <asp:CheckBox ID="CB_FindSupported" runat="server" Text="Find" /><br />
        <asp:CheckBox ID="CB_ThumbnailSupported" runat="server" Text="Thumbnails" /><br />
        <asp:CheckBox ID="CB_BookmarkSupported" runat="server" Text="Bookmarks" /><br />
        <asp:CheckBox ID="CB_PropertiesSupported" runat="server" Text="Document properties" /><br />
        <asp:CheckBox ID="CB_MenuSupported" runat="server" Text="Menu" /><br />
        <asp:CheckBox ID="CB_ToolbarSupported" runat="server" Text="Toolbar" /><br />
        <asp:CheckBox ID="CB_FormSupported" runat="server" Text="Forms" /><br />
        <asp:CheckBox ID="CB_TextSelectionSupported" runat="server" Text="Text selection" /><br />
        <asp:Button ID="OkButton" runat="server" Text="OK" OnClick="OkButton_Click" />
    </form>
</body>
</html>
