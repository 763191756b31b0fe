<%@ Page Language="C#" AutoEventWireup="true" Inherits="LorreMex.Admin.Manage, Evviria.WebReader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<script runat="server">
    // Each validated box holds a whole number, read as OkButton_Click reads it.
    protected void ValidateInteger(object source, ServerValidateEventArgs args)
    {
        int value;
        args.IsValid = int.TryParse(args.Value.Trim(), out value);
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>Evviria PDF Conversion Service Application</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2><SharePoint:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="Evviria PDF Conversion Service Application" /></h2>
        <p><SharePoint:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="Settings of the conversion service application." /></p>
        <table>
            <tr><td>Maximum queued conversions</td><td><SharePoint:InputFormTextBox ID="TB_MaxQueuedConversions" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_MaxQueuedConversions" runat="server" ControlToValidate="TB_MaxQueuedConversions" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Conversion request timeout</td><td><SharePoint:InputFormTextBox ID="TB_ConversionRequestTimeout" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_ConversionRequestTimeout" runat="server" ControlToValidate="TB_ConversionRequestTimeout" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Thread pool maximum worker threads</td><td><SharePoint:InputFormTextBox ID="TB_ThreaPoolMaxWorkerThreads" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_ThreaPoolMaxWorkerThreads" runat="server" ControlToValidate="TB_ThreaPoolMaxWorkerThreads" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Thread pool minimum worker threads</td><td><SharePoint:InputFormTextBox ID="TB_ThreaPoolMinWorkerThreads" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_ThreaPoolMinWorkerThreads" runat="server" ControlToValidate="TB_ThreaPoolMinWorkerThreads" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Slow thread pool maximum worker threads</td><td><SharePoint:InputFormTextBox ID="TB_ThreaPool2MaxWorkerThreads" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_ThreaPool2MaxWorkerThreads" runat="server" ControlToValidate="TB_ThreaPool2MaxWorkerThreads" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Slow thread pool minimum worker threads</td><td><SharePoint:InputFormTextBox ID="TB_ThreaPool2MinWorkerThreads" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_ThreaPool2MinWorkerThreads" runat="server" ControlToValidate="TB_ThreaPool2MinWorkerThreads" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>PDF document save path</td><td><SharePoint:InputFormTextBox ID="TB_PDF_DOC_SAVE_PATH" runat="server" /> <SharePoint:InputFormRequiredFieldValidator ID="Validator_PDF_DOC_SAVE_PATH" runat="server" ControlToValidate="TB_PDF_DOC_SAVE_PATH" ErrorMessage="Enter a value." /></td></tr>
            <tr><td>Default image vertical DPI</td><td><SharePoint:InputFormTextBox ID="TB_DEFAULT_IMAGE_VERTICAL_DPI" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_DEFAULT_IMAGE_VERTICAL_DPI" runat="server" ControlToValidate="TB_DEFAULT_IMAGE_VERTICAL_DPI" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Default image horizontal DPI</td><td><SharePoint:InputFormTextBox ID="TB_DEFAULT_IMAGE_HONRIZONTAL_DPI" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_DEFAULT_IMAGE_HONRIZONTAL_DPI" runat="server" ControlToValidate="TB_DEFAULT_IMAGE_HONRIZONTAL_DPI" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Maximum image width</td><td><SharePoint:InputFormTextBox ID="TB_MAX_IMAGE_WIDTH" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_MAX_IMAGE_WIDTH" runat="server" ControlToValidate="TB_MAX_IMAGE_WIDTH" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
            <tr><td>Maximum image height</td><td><SharePoint:InputFormTextBox ID="TB_MAX_IMAGE_HEIGHT" runat="server" /> <SharePoint:InputFormCustomValidator ID="Validator_MAX_IMAGE_HEIGHT" runat="server" ControlToValidate="TB_MAX_IMAGE_HEIGHT" OnServerValidate="ValidateInteger" ErrorMessage="Enter a whole number." Display="Dynamic" /></td></tr>
        </table>
        <asp:Button ID="OkButton" runat="server" Text="OK" OnClick="OkButton_Click" />
    </form>
</body>
</html>
