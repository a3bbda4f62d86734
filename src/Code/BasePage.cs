using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;

/// <summary>
/// Base of the site's pages
/// </summary>
public class BasePage : Page
{
    /// <summary>
    /// Send a visitor who has not signed in to the sign-in page
    /// </summary>
    public bool CheckUser { get; set; }

    /// <summary>
    /// Ask for a check of the user's password expiry (the sign-in stand-in's password does not expire)
    /// </summary>
    public bool CheckPasswordExpiry { get; set; }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        if (this.CheckUser && !this.Request.IsAuthenticated)
        {
            this.Response.Redirect(FormsAuthentication.LoginUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(this.Request.RawUrl), true);
        }
    }

    /// <summary>
    /// The project's handler of the site's settings
    /// </summary>
    public object ProjectHandler
    {
        get { return new CProjectHandler10(); }
    }

    /// <summary>
    /// The control that a postback names as its target (__doPostBack's first argument)
    /// </summary>
    public string PostbackEventTargetControlID
    {
        get { return this.Request.Form["__EVENTTARGET"]; }
    }

    /// <summary>
    /// The argument of a postback (__doPostBack's second argument)
    /// </summary>
    public string PostbackEventArgument
    {
        get { return this.Request.Form["__EVENTARGUMENT"]; }
    }

    /// <summary>
    /// Run the script on the page once it has loaded
    /// </summary>
    public void ScriptExecute(string key, string script)
    {
        this.ScriptExecute(key, script, true);
    }

    public void ScriptExecute(string key, string script, bool addScriptTags)
    {
        this.ClientScript.RegisterStartupScript(this.GetType(), key, script, addScriptTags);
    }

    /// <summary>
    /// The URL of a file under the project's file folder, such as slides\12.png
    /// </summary>
    public string ConstructDownloadFileURL(string relativePath)
    {
        return this.ResolveUrl("~/" + CAppManager.AppSettings["ProjectFileFolder"] + "/" + relativePath.Replace('\\', '/'));
    }
}
