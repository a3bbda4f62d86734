/*
 * Acts as an HTTP client that keeps cookies and signs in as presenter, plus direct SQLite and file
 * helpers over the site's src folder. Get records the URL and the HTML. Post then sends back to
 * that URL every value that FormValues scrapes from the HTML, with the test's fields laid over
 * them. So a Get must come before the first Post, and each later Post works from the latest
 * response. Database helpers open a new connection on App_Data/Project10.db for each call, and
 * ReadSlides reads .pptx files with the Open XML SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Data.Sqlite;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A signed-in browser on the running site (http://127.0.0.1:8080/): it posts a page's form back with
/// the values it shows, as a browser would. Also reads the site's database and slide files.
/// </summary>
public class Site
{
    public const string Pages = "modules/UserControls/home/private/10/";
    public const string PptxType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
    /// <summary>
    /// Static fields start in the order they are written, so Root must be declared before Slides
    /// and Data, which are built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Slides = Path.Combine(Root, "files", "slides");
    /// <summary>
    /// tests/data sits beside src, one level above Root.
    /// </summary>
    public static readonly string Data = Path.Combine(Root, "..", "tests", "data");

    public readonly HttpClient Client;
    /// <summary>
    /// Html and Url hold the last page loaded, and Post reads both.
    /// </summary>
    public string Html { get; private set; }
    public string Url { get; private set; }

    public Site(bool signIn = true)
    {
        // The CookieContainer keeps the session cookie from sign-in, so every later request
        // through this client is signed in.
        Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri("http://127.0.0.1:8080/")
        };
        if (signIn)
        {
            // Blocking waits keep the constructor synchronous. The login page is loaded first so
            // that Post has its hidden form fields, and then the credentials are posted back to
            // it.
            Get("Login.aspx?ReturnUrl=/" + Pages + "uploadPresentationFile.aspx").Wait();
            Post(new() { ["tbUser"] = "presenter", ["tbPassword"] = "presenter", ["btnSignIn"] = "Sign in" }).Wait();
        }
    }

    public async Task<HttpResponseMessage> Get(string url)
    {
        // Url is set to the address asked for, so a later Post targets it even when the server
        // redirected, since the redirected address is not stored.
        Url = url;
        var response = await Client.GetAsync(url);
        Html = await response.Content.ReadAsStringAsync();
        return response;
    }

    /// <summary>Posts the current page's form with its shown values, the given ones over them, and a file.</summary>
    public async Task<HttpResponseMessage> Post(Dictionary<string, string> fields, string file = null, string contentType = PptxType)
    {
        var form = new MultipartFormDataContent();
        // Scraped values come first and the test's fields after, and grouping by name keeps the
        // last one. So a shown tbName of Old, given tbName New, posts New.
        foreach (var field in FormValues().Concat(fields).GroupBy(f => f.Key).Select(g => g.Last()))
        {
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(field.Value)), field.Key);
        }
        if (file != null)
        {
            var content = new ByteArrayContent(File.ReadAllBytes(file));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            // The file always goes in the flUpload field under its own file name, with the given
            // content type, which is PPTX by default.
            form.Add(content, "flUpload", Path.GetFileName(file));
        }
        // Post does not change Url, so repeated posts stay on the page that Get last loaded.
        var response = await Client.PostAsync(Url, form);
        Html = await response.Content.ReadAsStringAsync();
        // Any response other than 200 fails the calling test here.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response;
    }

    /// <summary>The values that the page's form shows: hidden and text inputs, text areas, chosen options.</summary>
    public Dictionary<string, string> FormValues()
    {
        var values = new Dictionary<string, string>();
        // Matches an input tag whose double-quoted attribute values may contain > without ending
        // the tag.
        foreach (Match input in Regex.Matches(Html, "<input(?:[^>\"]|\"[^\"]*\")*>"))
        {
            var type = Attribute(input.Value, "type");
            // Only hidden and text inputs are kept. A missing value attribute posts as an empty
            // string.
            if (type == "hidden" || type == "text")
                values[Attribute(input.Value, "name")] = Attribute(input.Value, "value") ?? "";
        }
        // A text area counts only when name appears in its tag and its content has no <. The
        // content is HTML-decoded and trimmed.
        foreach (Match area in Regex.Matches(Html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>([^<]*)</textarea>"))
            values[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value).Trim();
        foreach (Match select in Regex.Matches(Html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            // The selected option is found only when written as selected before value. Otherwise
            // the first option's value is used, or an empty string when there are no options.
            var chosen = Regex.Match(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
            values[select.Groups[1].Value] = chosen.Success ? chosen.Groups[1].Value : Regex.Match(select.Groups[2].Value, "value=\"([^\"]*)\"").Groups[1].Value;
        }
        return values;
    }

    private static string Attribute(string tag, string name)
    {
        // The leading space stops name from matching the end of a longer attribute such as
        // data-name. Only double-quoted values are read.
        var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    /// <summary>Uploads a deck on the upload page; returns the new presentation's ID.</summary>
    public async Task<int> Upload(string name, string deck = "deck.pptx")
    {
        // Loading the upload page first gives Post that page's form.
        await Get(Pages + "uploadPresentationFile.aspx");
        await Post(new() { ["tbName"] = name, ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Data, deck));
        // Enter Keywords appears on the keyword step that follows a successful upload.
        Assert.Contains("Enter Keywords", Html);
        // The new presentation is read back as the highest ID, which holds only while nothing else
        // uploads at the same time.
        return Convert.ToInt32(Scalar("SELECT max(PresentationID) FROM Presentation10"));
    }

    public static List<object[]> Rows(string sql, params object[] values)
    {
        // Each call opens and disposes its own connection, so no state carries over between
        // queries.
        using var connection = Open();
        using var command = Command(connection, sql, values);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            // Values keep the types the provider gives: integers come back as Int64, text as
            // string, and NULL as DBNull.
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    public static object Scalar(string sql, params object[] values)
    {
        using var connection = Open();
        // Returns null when the query yields no row.
        return Command(connection, sql, values).ExecuteScalar();
    }

    /// <summary>Runs an insert; returns the new row's ID.</summary>
    public static int Insert(string sql, params object[] values)
    {
        using var connection = Open();
        Command(connection, sql, values).ExecuteNonQuery();
        // last_insert_rowid is kept per connection, so it must run on the insert's own connection.
        // On this new connection it gives 0 when the statement inserted nothing.
        return Convert.ToInt32(Command(connection, "SELECT last_insert_rowid()").ExecuteScalar());
    }

    private static SqliteConnection Open()
    {
        var connection = new SqliteConnection("Data Source=" + Path.Combine(Root, "App_Data", "Project10.db"));
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
    {
        var command = new SqliteCommand(sql, connection);
        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }

    /// <summary>The slides of a .pptx in order: their ids and texts.</summary>
    public static List<(uint Id, string Text)> ReadSlides(string path)
    {
        using var document = PresentationDocument.Open(path, false);
        var part = document.PresentationPart;
        // Slide order comes from the presentation's slide id list. Each slide's text is all its
        // a:t runs joined with no separator.
        return part.Presentation.SlideIdList.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => (id.Id.Value, string.Concat(((SlidePart)part.GetPartById(id.RelationshipId)).Slide.Descendants<A.Text>().Select(t => t.Text))))
            .ToList();
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the first folder that holds src/Site.csproj.
        while (!File.Exists(Path.Combine(directory.FullName, "src", "Site.csproj")))
            directory = directory.Parent;
        return Path.Combine(directory.FullName, "src");
    }
}
