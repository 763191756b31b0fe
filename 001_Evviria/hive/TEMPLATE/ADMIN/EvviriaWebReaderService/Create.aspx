<%@ Page Language="C#" AutoEventWireup="true" Inherits="Microsoft.SharePoint.WebControls.LayoutsPageBase, Microsoft.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Import Namespace="Evviria.WebReader.Intergration.Sharepoint.Helper" %>
<%@ Import Namespace="Evviria.WebReader.Intergration.Sharepoint.Server" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<script runat="server">
    // The application pool section takes its choice of account in its constructor, which markup can't pass.
    protected void Page_Init(object sender, EventArgs e)
    {
        AppPoolSection.Controls.Add(new IisWebServiceApplicationPoolSectionEx(true));
    }

    // Creates the application and its proxy in the chosen pool through the service, provisions
    // both and puts the proxy in the default group, as ServiceAppHelper does for the default application.
    protected void OkButton_Click(object sender, EventArgs e)
    {
        if (!Page.IsValid)
        {
            return;
        }
        string name = TxtServiceApplicationName.Text.Trim();
        ConversionService service = SPFarm.Local.Services.GetValue<ConversionService>();
        SPServiceProvisioningContext context = new SPServiceProvisioningContext(((IisWebServiceApplicationPoolSectionEx)AppPoolSection.Controls[0]).GetOrCreateApplicationPool());
        SPIisWebServiceApplication application = (SPIisWebServiceApplication)service.CreateApplication(name, typeof(ConversionServiceApplication), context);
        application.AddServiceEndpoint(string.Empty, SPIisWebServiceBindingType.Http);
        application.Update(true);
        application.Provision();
        SPServiceApplicationProxy proxy = service.CreateProxy(name + " Proxy", application, context);
        proxy.Update(true);
        proxy.Provision();
        proxy.Update(true);
        SPServiceApplicationProxyGroup.Default.Add(proxy);
        SPServiceApplicationProxyGroup.Default.Update(true);
        Response.Redirect("/_admin/ServiceApplications.aspx");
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
        <asp:Button ID="OkButton" runat="server" Text="OK" OnClick="OkButton_Click" />
    </form>
</body>
</html>
