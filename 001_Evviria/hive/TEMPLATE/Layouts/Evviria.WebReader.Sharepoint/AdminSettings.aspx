<%@ Page Language="C#" AutoEventWireup="true" Inherits="Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint.AdminSettings, Evviria.WebReader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>Evviria Web Reader Database Settings</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Evviria Web Reader Database Settings" /></h2>
        <p><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="The SQL Server database that keeps the conversion tasks." /></p>
        <asp:Label ID="LabelMessage" runat="server" />
        <asp:Label ID="LabelErrorMessage" runat="server" ForeColor="Red" />
        <asp:ValidationSummary ID="ValSummary" runat="server" />
        <table>
            <tr>
                <td>Database server</td>
                <td><SharePoint:InputFormTextBox ID="txtSqlIns" runat="server" />
                    <SharePoint:InputFormRequiredFieldValidator ID="DataServerRequired" runat="server" ControlToValidate="txtSqlIns" ErrorMessage="Enter the database server." />
                    <asp:Label ID="DataServerEmptyTipInfo" runat="server" /></td>
            </tr>
            <tr>
                <td>Database name</td>
                <td><SharePoint:InputFormTextBox ID="txtDBName" runat="server" />
                    <SharePoint:InputFormRequiredFieldValidator ID="DataBaseNameRequired" runat="server" ControlToValidate="txtDBName" ErrorMessage="Enter the database name." />
                    <asp:Label ID="DataBaseNameEmptyTipInfo" runat="server" /></td>
            </tr>
            <tr>
                <td>User name</td>
                <td><SharePoint:InputFormTextBox ID="txtUser" runat="server" />
                    <SharePoint:InputFormRequiredFieldValidator ID="DataBaseUserNameRequired" runat="server" ControlToValidate="txtUser" ErrorMessage="Enter the user name." />
                    <asp:Label ID="DataBaseUserNameEmptyTipInfo" runat="server" /></td>
            </tr>
            <tr>
                <td>Password</td>
                <td><SharePoint:InputFormTextBox ID="txtPwd" runat="server" TextMode="Password" /></td>
            </tr>
        </table>
        <asp:Button ID="BtnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
        <asp:Button ID="BtnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" CausesValidation="false" />
    </form>
</body>
</html>
