/*
 * Covers the upload page and the steps around it: sign-in gating and page markup, the category
 * picker's postbacks, and refused uploads that must leave the database and slides folder
 * unchanged. It also checks a stored upload's rows, files and categories, and saving keywords for
 * each slide. Each test makes its own Site and unique names from Guids, and finds the newest
 * presentation by max(PresentationID), which works because tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

public class UploadTests
{
    private const string Page = Site.Pages + "uploadPresentationFile.aspx";

    [Fact]
    public async Task PagesNeedSignInAndServeTheirMarkup()
    {
        // A Site created without sign-in has no session cookie.
        var visitor = new Site(signIn: false);
        var response = await visitor.Get(Page);
        // HttpClient follows the redirect, so the final request URI shows the login page.
        Assert.Contains("Login.aspx", response.RequestMessage.RequestUri.AbsolutePath);

        var site = new Site();
        // Each page must answer 200 and contain its own heading or title. Replace_Slide is opened
        // with PID and SID both 0.
        foreach (var (page, markup) in new[] { (Page, "<h1 id=\"lblPopupHeader\">Upload Presentation</h1>"),
            (Site.Pages + "Replace_Slide.aspx?PID=0&SID=0", "<h1 id=\"lblPopupHeader\">Replace Slides</h1>"),
            (Site.Pages + "Download_Presentation.aspx", "<title>Download Presentation</title>") })
        {
            Assert.Equal(System.Net.HttpStatusCode.OK, (await site.Get(page)).StatusCode);
            Assert.Contains(markup, site.Html);
        }
    }

    [Fact]
    public async Task CategoriesAreChosenAndRemovedKeepingTypedValues()
    {
        var name = "Category " + Guid.NewGuid();
        var site = new Site();
        // A new active category of type 1 must appear as an option on the page.
        var id = Site.Insert("INSERT INTO PresenterCategory10 (Name, Active, PresentationType10ID) VALUES (@p0, 1, 1)", name);
        await site.Get(Page);
        Assert.Contains(">" + name + "</option>", site.Html);

        // Choosing a category is a postback from ddlCategories. A typed name and tags go with it
        // so later checks can show they survive the postbacks.
        await site.Post(new() { ["__EVENTTARGET"] = "ddlCategories", ["ddlCategories"] = id.ToString(), ["tbName"] = "Typed name", ["tbTags"] = "one,two" });
        // The chosen category moves from the dropdown into the list, with a remove link that posts
        // its ID back.
        Assert.Contains($"<li>{name}<a", site.Html);
        Assert.Contains($"__doPostBack('clRemoveCategory', '{id}')", site.Html);
        Assert.DoesNotContain(">" + name + "</option>", site.Html);

        // Removal posts the category ID as __EVENTARGUMENT, together with the form scraped from
        // the previous response.
        await site.Post(new() { ["__EVENTTARGET"] = "clRemoveCategory", ["__EVENTARGUMENT"] = id.ToString() });
        Assert.DoesNotContain($"<li>{name}<a", site.Html);
        Assert.Contains(">" + name + "</option>", site.Html);
        // FormValues reads the latest response, so these checks show that the page echoed the
        // typed values back.
        Assert.Equal("Typed name", site.FormValues()["tbName"]);
        Assert.Equal("one,two", site.FormValues()["tbTags"]);
    }

    [Fact]
    public async Task UploadRefusesMissingWrongOrBrokenFiles()
    {
        var site = new Site();
        // The presentation count and the slides folder entries are taken before any attempt, so
        // the end can show that failed uploads added nothing.
        var count = Site.Scalar("SELECT count(*) FROM Presentation10");
        var files = Directory.Exists(Site.Slides) ? Directory.GetFileSystemEntries(Site.Slides).OrderBy(f => f) : Enumerable.Empty<string>();
        foreach (var page in new[] { Page, Site.Pages + "Replace_Slide.aspx?PID=0&SID=0" })
        {
            await site.Get(page);
            // No file is posted.
            await site.Post(new() { ["hdPostBackClientID"] = "clUpload" });
            Assert.Contains("parent_util_alert('The presentation file is required.'", site.Html);

            await site.Get(page);
            // A file sent as text/plain is refused because of its type.
            await site.Post(new() { ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Site.Data, "make_pptx.py"), "text/plain");
            Assert.Contains("parent_util_alert('The uploaded file is not allowed.", site.Html);

            await site.Get(page);
            // The same file sent with the PPTX type passes the type check and fails when it is
            // read as a deck.
            await site.Post(new() { ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Site.Data, "make_pptx.py"));
            Assert.Contains("parent_util_alert('The presentation upload has failed", site.Html);
        }
        Assert.Equal(count, Site.Scalar("SELECT count(*) FROM Presentation10"));
        Assert.Equal(files, Directory.GetFileSystemEntries(Site.Slides).OrderBy(f => f));
    }

    [Fact]
    public async Task UploadStoresPresentationSlidesFilesAndCategories()
    {
        var site = new Site();
        var category = Site.Insert("INSERT INTO PresenterCategory10 (Name, Active, PresentationType10ID) VALUES (@p0, 1, 1)", "Upload " + Guid.NewGuid());
        await site.Get(Page);
        // Category and tags are set by an earlier postback, so the upload carries them in the
        // scraped form.
        await site.Post(new() { ["__EVENTTARGET"] = "ddlCategories", ["ddlCategories"] = category.ToString(), ["tbTags"] = "red,green" });
        // The snapshot is taken after the category postback and just before the upload, so only
        // the upload's additions are compared.
        var filesBefore = Directory.Exists(Site.Slides) ? Directory.GetFileSystemEntries(Site.Slides) : new string[0];
        await site.Post(new() { ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Site.Data, "deck.pptx"));

        var id = Convert.ToInt32(Site.Scalar("SELECT max(PresentationID) FROM Presentation10"));
        var presentation = Site.Rows("SELECT Name, Tags, PresentationFile, FirstSlide FROM Presentation10 WHERE PresentationID = @p0", id).Single();
        var slides = Site.Rows("SELECT SlideID, Name FROM Slide10 WHERE PresentationID = @p0 ORDER BY SlideID", id);
        // No name was typed, yet the stored name is expected to be Quarterly Review. Tags typed as
        // red,green are stored with ; separators, the file path is relative to the slides folder,
        // and FirstSlide is the lowest SlideID.
        Assert.Equal(new object[] { "Quarterly Review", "red;green", $"{id}/{id}.pptx", slides[0][0] }, presentation);
        Assert.Equal(new object[] { "256", "257", "258" }, slides.Select(s => s[1]));
        // SQLite returns integers as Int64, so the int ID is widened before comparing.
        Assert.Equal((long)category, Site.Scalar("SELECT CategoryID FROM PresentationCategory10 WHERE PresentationID = @p0", id));

        var file = Path.Combine(Site.Slides, id.ToString(), id + ".pptx");
        Assert.Equal(new[] { "Alpha slide", "Beta slide", "Gamma slide" }, Site.ReadSlides(file).Select(s => s.Text));
        using (var document = PresentationDocument.Open(file, false))
            Assert.Equal("red;green", document.PackageProperties.Keywords);
        var added = Directory.GetFileSystemEntries(Site.Slides).Except(filesBefore).Select(Path.GetFileName).OrderBy(f => f);
        // The upload adds one thumbnail per slide, named by SlideID, plus a folder named by the
        // presentation ID, and nothing else.
        Assert.Equal(slides.Select(s => s[0] + ".png").Append(id.ToString()).OrderBy(f => f), added);

        // The response is the keyword step, with a tag box and a thumbnail for each slide.
        Assert.Contains("Enter Keywords", site.Html);
        foreach (var slide in slides)
        {
            Assert.Contains($"name='tbTagSlide_{slide[0]}'", site.Html);
            Assert.Contains($"src='/files/slides/{slide[0]}.png'", site.Html);
        }
    }

    [Fact]
    public async Task KeywordsAreSavedWithSlideTexts()
    {
        var site = new Site();
        var id = await site.Upload("Keywords");
        var slides = Site.Rows("SELECT SlideID FROM Slide10 WHERE PresentationID = @p0 ORDER BY SlideID", id).Select(s => s[0]).ToList();

        // Builds one tbTagSlide_{SlideID} field per slide with the value word{SlideID}, adds
        // hdPostBackClientID clUpdate, and turns the pairs back into a Dictionary for Post. The
        // page's other scraped fields are sent as shown.
        await site.Post(slides.ToDictionary(s => "tbTagSlide_" + s, s => "word" + s).Append(new("hdPostBackClientID", "clUpdate")).ToDictionary(f => f.Key, f => f.Value));

        Assert.Contains("closePopup(true);", site.Html);
        var saved = Site.Rows("SELECT Slide10.Tags, SlideText10.Keywords, SlideText10.Text FROM Slide10 JOIN SlideText10 ON SlideText10.SlideID = Slide10.SlideID WHERE PresentationID = @p0 ORDER BY Slide10.SlideID", id);
        // Each slide's text is stored with a trailing space.
        Assert.Equal(new[] { "Alpha slide ", "Beta slide ", "Gamma slide " }, saved.Select(s => s[2]));
        Assert.Equal(slides.Select(s => "word" + s), saved.Select(s => s[0]));
        // The same keyword is saved in both Slide10.Tags and SlideText10.Keywords.
        Assert.Equal(slides.Select(s => "word" + s), saved.Select(s => s[1]));
    }
}
