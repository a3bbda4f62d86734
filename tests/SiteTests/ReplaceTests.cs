/*
 * Exercises the Replace Slide page end to end. Open uploads a fresh three-slide deck and loads the
 * page on its middle slide, UploadReplacements posts a two-slide deck into that same page, and
 * SaveAndCheck posts a new order and checks the result. The checks cover the rebuilt .pptx, the
 * Slide10 and SlideText10 rows, the thumbnails and FirstSlide. Open sets m_presentationID and
 * m_slides and the other helpers read them, so every test calls Open first, while m_site keeps the
 * page's HTML and URL between posts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class ReplaceTests
{
    private readonly Site m_site = new Site();
    private int m_presentationID;
    /// <summary>
    /// The SlideIDs in ascending order, which match the deck's file order and stand for A, B and C
    /// in SaveAndCheck.
    /// </summary>
    private object[] m_slides;

    /// <summary>Uploads the three-slide deck and opens it on the Replace Slide page, the second slide chosen.</summary>
    private async Task Open()
    {
        m_presentationID = await m_site.Upload("Replace " + Guid.NewGuid());
        m_slides = Site.Rows("SELECT SlideID FROM Slide10 WHERE PresentationID = @p0 ORDER BY SlideID", m_presentationID).Select(s => s[0]).ToArray();
        await m_site.Get($"{Site.Pages}Replace_Slide.aspx?PID={m_presentationID}&SID={m_slides[1]}");
    }

    private async Task UploadReplacements()
    {
        // Posts the Replace page's current form together with replacements.pptx, to the same URL
        // that Open loaded.
        await m_site.Post(new() { ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Site.Data, "replacements.pptx"));
    }

    private static string[] ListedSlides(string html, string list)
    {
        // Without Singleline, . stops at a newline, so a list is found only when its ul and items
        // sit on one line. When there is no match the value is empty and no items are returned.
        var items = Regex.Match(html, $"<ul id='{list}'.*?</ul>").Value;
        // Ids come from the single-quoted slideid attribute of each li, in page order.
        return Regex.Matches(items, "<li slideid='([^']*)'").Select(m => m.Groups[1].Value).ToArray();
    }

    private async Task AssertThumbnailsLoad(string html, string list)
    {
        // Fetches every thumbnail src in the list. An empty or missing list asserts nothing.
        foreach (Match image in Regex.Matches(Regex.Match(html, $"<ul id='{list}'.*?</ul>").Value, "src='([^']*)'"))
        {
            var response = await m_site.Client.GetAsync(image.Groups[1].Value);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
        }
    }

    /// <summary>Saves the order (A, B, C the deck's slides; _256 a replacement) and checks the file, rows, thumbnails and texts.</summary>
    private async Task SaveAndCheck(string order, params string[] texts)
    {
        // Letters become the real SlideIDs, so with IDs 10, 11 and 12 the order C,A,B is posted as
        // 12,10,11. Numeric IDs contain no letters, so a later Replace cannot alter an ID already
        // put in, and entries such as _256 pass through unchanged.
        order = order.Replace("A", m_slides[0].ToString()).Replace("B", m_slides[1].ToString()).Replace("C", m_slides[2].ToString());
        // The clSave postback carries the comma-separated order in UpdatedPresentation. Success is
        // read from the closePopup(true) script in the response.
        await m_site.Post(new() { ["__EVENTTARGET"] = "clSave", ["UpdatedPresentation"] = order });
        Assert.Contains("closePopup(true);", m_site.Html);

        var file = Site.ReadSlides(Path.Combine(Site.Slides, m_presentationID.ToString(), m_presentationID + ".pptx"));
        Assert.Equal(texts, file.Select(s => s.Text));
        // The LEFT JOIN keeps slides that have no SlideText10 row. Their Text is then null, which
        // fails the text check below.
        var rows = Site.Rows("SELECT Slide10.SlideID, Name, Text FROM Slide10 LEFT JOIN SlideText10 ON SlideText10.SlideID = Slide10.SlideID WHERE PresentationID = @p0", m_presentationID);
        // Pairs each file slide with the one row whose Name equals its .pptx slide id. Single
        // fails on no match or on duplicates, so Names must stay unique within a presentation.
        var byName = file.Select(s => rows.Single(r => (string)r[1] == s.Id.ToString())).ToList();
        Assert.Equal(file.Count, rows.Count);
        // Each stored text ends with a space after the slide's text.
        Assert.Equal(texts.Select(t => t + " "), byName.Select(r => r[2]));
        Assert.All(rows, r => Assert.True(File.Exists(Path.Combine(Site.Slides, r[0] + ".png"))));
        // Deck slides that are no longer in the presentation must have lost their thumbnails. When
        // every slide remains, Except is empty and nothing is checked.
        Assert.All(m_slides.Except(rows.Select(r => r[0])), s => Assert.False(File.Exists(Path.Combine(Site.Slides, s + ".png"))));
        // FirstSlide follows the new first slide of the file, not the lowest SlideID.
        Assert.Equal(byName[0][0], Site.Scalar("SELECT FirstSlide FROM Presentation10 WHERE PresentationID = @p0", m_presentationID));
    }

    [Fact]
    public async Task OpenListsSlidesWithThumbnailsAndMarksTheChosenOne()
    {
        await Open();
        Assert.Matches("<h2 id=\"lblPresTitle\">Replace ", m_site.Html);
        Assert.Equal(m_slides.Select(s => s.ToString()), ListedSlides(m_site.Html, "presSortable"));
        await AssertThumbnailsLoad(m_site.Html, "presSortable");
        // The chosen slide is told apart only by its inline orange bottom border, and exactly one
        // li, B's, must carry it.
        var marked = Regex.Matches(m_site.Html, "<li slideid='([^']*)'.*?</li>").Where(m => m.Value.Contains("border-bottom: 5px solid #FFA300"));
        Assert.Equal(new[] { m_slides[1].ToString() }, marked.Select(m => m.Groups[1].Value));
    }

    [Fact]
    public async Task UploadListsReplacementsBesideThePresentation()
    {
        await Open();
        await UploadReplacements();
        // The upload's name is read from the first replacement thumbnail, slides/{name}_0.png, and
        // the uploaded deck is expected at slides/0/{name}.pptx.
        var upload = Regex.Match(m_site.Html, "slides/([^_']*)_0.png").Groups[1].Value;
        Assert.Equal(new[] { "New One", "New Two" }, Site.ReadSlides(Path.Combine(Site.Slides, "0", upload + ".pptx")).Select(s => s.Text));
        // Replacement items take ids made of _ plus the slide's .pptx id.
        Assert.Equal(new[] { "_256", "_257" }, ListedSlides(m_site.Html, "replacementSortable"));
        await AssertThumbnailsLoad(m_site.Html, "replacementSortable");
        // Uploading replacements leaves the presentation's own three items in place.
        Assert.Equal(3, ListedSlides(m_site.Html, "presSortable").Length);
    }

    [Fact]
    public async Task SaveReordersTheSlides()
    {
        await Open();
        // B is in users' presentations at versions 2 and 3: its old thumbnail is kept under the highest
        Site.Insert("INSERT INTO SlideUserPresentation10 (SlideID, UserPresentationID, SortOrder, Version) VALUES (@p0, 0, 1, 2), (@p0, 0, 2, 3)", m_slides[1]);
        await SaveAndCheck("C,A,B", "Gamma slide", "Alpha slide", "Beta slide");
        Assert.True(File.Exists(Path.Combine(Site.Slides, "version_3_" + m_slides[1] + ".png")));
        // Reloads the page so the next save posts the form as it stands after the first save.
        await m_site.Get(m_site.Url);
        await SaveAndCheck("B,C,A", "Beta slide", "Gamma slide", "Alpha slide");
        // Reordering keeps the same three SlideIDs. Only the file order and FirstSlide change.
        Assert.Equal(m_slides.OrderBy(s => s), Site.Rows("SELECT SlideID FROM Slide10 WHERE PresentationID = @p0 ORDER BY SlideID", m_presentationID).Select(r => r[0]));
    }

    [Fact]
    public async Task SaveTakesReplacementsAtTheStartAndTheEnd()
    {
        await Open();
        await UploadReplacements();
        // another user uploading meanwhile leaves this upload's replacements alone
        var other = new Site();
        // The second client opens the same Replace page URL in its own session and uploads there.
        await other.Get(m_site.Url);
        await other.Post(new() { ["hdPostBackClientID"] = "clUpload" }, Path.Combine(Site.Data, "deck.pptx"));
        // Replacements go at both ends and A is left out, so A must also lose its thumbnail.
        await SaveAndCheck("_256,B,C,_257", "New One", "Beta slide", "Gamma slide", "New Two");
    }

    [Fact]
    public async Task SaveTakesAReplacementInPlaceOfAMiddleSlide()
    {
        await Open();
        await UploadReplacements();
        await SaveAndCheck("A,_256,C", "Alpha slide", "New One", "Gamma slide");
        // The presentation still has exactly the original three SlideIDs, so the replacement takes
        // over an existing ID instead of adding a row.
        Assert.Equal(m_slides, Site.Rows("SELECT SlideID FROM Slide10 WHERE PresentationID = @p0 ORDER BY SlideID", m_presentationID).Select(r => r[0]));
    }
}
