<%@ Page Language="C#" AutoEventWireup="true" Inherits="Evviria.WebReader.Sharepoint.Admin.WebApplicationsProperties, Evviria.WebReader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<script runat="server">
    // The font size is a whole number, rotation and scaling are numbers, read as OkButton_Click reads them.
    protected void ValidateInteger(object source, ServerValidateEventArgs args)
    {
        int value;
        args.IsValid = Int32.TryParse(args.Value.Trim(), out value);
    }

    protected void ValidateFloat(object source, ServerValidateEventArgs args)
    {
        float value;
        args.IsValid = float.TryParse(args.Value.Trim(), out value);
    }

    // The colour is hex digits, as OkButton_Click converts it.
    protected void ValidateHex(object source, ServerValidateEventArgs args)
    {
        uint value;
        args.IsValid = UInt32.TryParse(args.Value.Trim(), System.Globalization.NumberStyles.HexNumber, null, out value);
    }
</script>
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
            <tr><td>Font size</td><td><asp:TextBox ID="TB_WatermarkMoreContent_FontSize" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_FontSize" runat="server" ControlToValidate="TB_WatermarkMoreContent_FontSize" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Rotation</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Rotation" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_Rotation" runat="server" ControlToValidate="TB_WatermarkMoreContent_Rotation" OnServerValidate="ValidateFloat" ErrorMessage="Enter a number." Display="Dynamic" /></td></tr>
            <tr><td>Color (RGBA hex)</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Color" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_Color" runat="server" ControlToValidate="TB_WatermarkMoreContent_Color" OnServerValidate="ValidateHex" ValidateEmptyText="true" ErrorMessage="Enter hex digits." Display="Dynamic" /></td></tr>
            <tr><td>Scaling</td><td><asp:TextBox ID="TB_WatermarkMoreContent_Scaling" runat="server" /> <asp:CustomValidator ID="Validator_WatermarkMoreContent_Scaling" runat="server" ControlToValidate="TB_WatermarkMoreContent_Scaling" OnServerValidate="ValidateFloat" ErrorMessage="Enter a number." Display="Dynamic" /></td></tr>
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
