<%@ Page Language="C#" AutoEventWireup="true" Inherits="Microsoft.SharePoint.WebControls.LayoutsPageBase, Microsoft.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Import Namespace="Evviria.WebReader.Intergration.Sharepoint.Helper" %>
<script runat="server">
    // The application pool section takes its choice of account in its constructor, which markup can't pass.
    protected void Page_Init(object sender, EventArgs e)
    {
        AppPoolSection.Controls.Add(new IisWebServiceApplicationPoolSectionEx(true));
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>New Evviria PDF Conversion Service Application</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>New Evviria PDF Conversion Service Application</h2>
        <table>
            <tr><td>Name</td><td><SharePoint:InputFormTextBox ID="TxtServiceApplicationName" runat="server" Text="Evviria PDF Conversion Service" />
                <SharePoint:InputFormRequiredFieldValidator ID="ValServiceApplicationName" runat="server" ControlToValidate="TxtServiceApplicationName" ErrorMessage="Enter a name." /></td></tr>
            <tr><td>Application pool</td><td><asp:PlaceHolder ID="AppPoolSection" runat="server" /></td></tr>
        </table>
        <asp:Button ID="OkButton" runat="server" Text="OK" />
    </form>
</body>
</html>
