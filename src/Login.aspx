<%@ Page Language="C#" %>
<%-- STAND-IN for the larger program's sign-in service: forms sign-in of the one user that
     web.config names (SignInUser, SignInPassword). --%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        var settings = System.Web.Configuration.WebConfigurationManager.AppSettings;
        if (IsPostBack && tbUser.Text == settings["SignInUser"] && tbPassword.Text == settings["SignInPassword"])
        {
            FormsAuthentication.RedirectFromLoginPage(tbUser.Text, false);
        }
        else if (IsPostBack)
        {
            lblError.Text = "The user name or password is wrong.";
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
    <form id="form1" runat="server">
        <p>User <asp:TextBox ID="tbUser" runat="server" /></p>
        <p>Password <asp:TextBox ID="tbPassword" TextMode="Password" runat="server" /></p>
        <asp:Button ID="btnSignIn" Text="Sign in" runat="server" />
        <asp:Label ID="lblError" runat="server" />
    </form>
</body>
</html>
