<%@ Page Language="C#" Inherits="modules_UserControls_home_private_10_uploadPresentationFile" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Upload Presentation</title>
    <script src="<%= ResolveUrl("~/Scripts/popup.js") %>"></script>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <h1 id="lblPopupHeader" runat="server"></h1>
        <table id="tblUploadView" runat="server">
            <tr><td>Name</td><td><asp:TextBox ID="tbName" runat="server" /></td></tr>
            <tr><td>Description</td><td><asp:TextBox ID="tbDescription" TextMode="MultiLine" runat="server" /></td></tr>
            <tr><td>Categories</td><td><asp:DropDownList ID="ddlCategories" AutoPostBack="true" runat="server" /><asp:CheckBoxList ID="cbCategories" runat="server" /><div id="divPresentationCategories" runat="server"></div></td></tr>
            <tr><td>Tags</td><td><asp:TextBox ID="tbTags" runat="server" /></td></tr>
            <tr><td><span id="lblFileSize" runat="server"></span></td><td><asp:FileUpload ID="flUpload" runat="server" /></td></tr>
        </table>
        <div id="divTagsView" runat="server"></div>
        <div id="divUploadTools" runat="server">
            <a id="clUpload" href="#" onclick="document.getElementById('hdPostBackClientID').value = 'clUpload'; document.forms[0].submit(); return false;">Upload</a>
        </div>
        <div id="divUpdateTools" runat="server">
            <a id="clUpdate" href="#" onclick="document.getElementById('hdPostBackClientID').value = 'clUpdate'; document.forms[0].submit(); return false;">Save</a>
        </div>
        <asp:HiddenField ID="hdData" runat="server" />
        <asp:HiddenField ID="hdPostBackClientID" runat="server" />
    </form>
</body>
</html>
