<%@ Page Language="C#" Inherits="modules_UserControls_home_private_10_Replace_Slide" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Replace Slides</title>
    <script src="<%= ResolveUrl("~/Scripts/popup.js") %>"></script>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <h1 id="lblPopupHeader" runat="server"></h1>
        <h2 id="lblPresTitle" runat="server"></h2>
        <div id="divPresView" runat="server"></div>
        <table id="tblUploadView" runat="server">
            <tr><td><span id="lblFileSize" runat="server"></span></td></tr>
            <tr><td><asp:FileUpload ID="flUpload" runat="server" />
                <a id="clUpload" href="#" onclick="document.getElementById('hdPostBackClientID').value = 'clUpload'; document.forms[0].submit(); return false;">Upload</a></td></tr>
        </table>
        <div id="divTagsView" runat="server"></div>
        <div id="divUploadTools" runat="server">
            <asp:LinkButton ID="clSave" Text="Save" runat="server"
                OnClientClick="document.getElementById('UpdatedPresentation').value = [].map.call(document.querySelectorAll('#presSortable li'), function (li) { return li.getAttribute('slideid'); }).join(',');" />
        </div>
        <div id="divUpdateTools" runat="server">
            <a id="clUpdate" href="#" onclick="document.getElementById('hdPostBackClientID').value = 'clUpdate'; document.forms[0].submit(); return false;">Save Keywords</a>
        </div>
        <asp:HiddenField ID="UpdatedPresentation" runat="server" />
        <asp:HiddenField ID="CurrentPres" runat="server" />
        <asp:HiddenField ID="hdData" runat="server" />
        <asp:HiddenField ID="hdPostBackClientID" runat="server" />
    </form>
</body>
</html>
