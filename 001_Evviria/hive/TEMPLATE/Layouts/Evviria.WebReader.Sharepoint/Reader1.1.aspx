<%@ Page Language="C#" AutoEventWireup="true" Inherits="Evviria.WebReader.Web.Reader1_1, Evviria.WebReader" %>
<!DOCTYPE html>
<html>
<head>
    <title>Evviria Web Reader</title>
</head>
<body>
    <form id="form1" runat="server">
        <input type="hidden" id="fileid" name="fileid" />
        <input type="hidden" id="lang" name="lang" />
        <input type="hidden" id="pishow" name="pishow" />
        <input type="hidden" id="docid" name="docid" />
    </form>
</body>
</html>
