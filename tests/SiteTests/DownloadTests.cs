/*
 * Exercises the presentation download page in two steps: a request with UPID builds a user
 * presentation's .pptx in the slides folder and names it in a DOWNLOAD_COMPLETE cookie, and a
 * later request with TITLE sends that file back and removes it. UserPresentation writes the user
 * presentation and its slide links straight into the database through Site, so each test starts
 * from its own uniquely named presentation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

public class DownloadTests
{
    private const string Page = Site.Pages + "Download_Presentation.aspx";
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test signs in with its own
    /// client.
    /// </summary>
    private readonly Site m_site = new Site();

    /// <summary>
    /// Links slides of two uploaded decks to a new user presentation named with a folder part: Beta, New Two,
    /// the Alpha slide's link with Gamma's id as its OldID, and a slide since dropped; returns the name and ID.
    /// </summary>
    private async Task<(string Name, int ID)> UserPresentation()
    {
        var deck = await m_site.Upload("Deck");
        var replacements = await m_site.Upload("Replacements", "replacements.pptx");
        // The name has a folder part. The built file and the download header use only
        // Path.GetFileName of it, so Q1/Talk x gives Talk x.pptx, while the cookie carries the
        // whole name.
        var name = "Q1/Talk " + Guid.NewGuid();
        var id = Site.Insert("INSERT INTO UserPresentation10 (Name) VALUES (@p0)", name);
        // Takes the SlideID of the slide with the given Name (its id inside the .pptx) in the
        // given presentation. When no slide matches, the SELECT yields no row and nothing is
        // inserted. The parameters are @p0 user presentation, @p1 sort order, @p2 OldID, @p3
        // presentation and @p4 slide Name.
        var link = "INSERT INTO SlideUserPresentation10 (SlideID, UserPresentationID, SortOrder, OldID) "
            + "SELECT SlideID, @p0, @p1, @p2 FROM Slide10 WHERE PresentationID = @p3 AND Name = @p4";
        // The deck's slides 256, 257 and 258 hold Alpha, Beta and Gamma, so this sort-order-3 link
        // is Alpha's, with Gamma's Name 258 as its OldID. The test expects Gamma in third place.
        Site.Insert(link, id, 3, "258", deck, "256");
        Site.Insert(link, id, 1, null, deck, "257");
        Site.Insert(link, id, 2, null, replacements, "257");
        // SlideID 0 matches no slide, and the expected output has no fourth slide.
        Site.Insert("INSERT INTO SlideUserPresentation10 (SlideID, UserPresentationID, SortOrder) VALUES (0, @p0, 4)", id);
        return (name, id);
    }

    [Fact]
    public async Task BuildsTheUserPresentationFromItsLinkedSlides()
    {
        var (name, id) = await UserPresentation();
        var response = await m_site.Get(Page + "?UPID=" + id);

        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("DOWNLOAD_COMPLETE=" + name + ";"));
        // The slides follow SortOrder 1, 2, 3: deck 257, replacements 257, then the link that
        // carries an OldID.
        Assert.Equal(new[] { "Beta slide", "New Two", "Gamma slide" }, Site.ReadSlides(Path.Combine(Site.Slides, Path.GetFileName(name) + ".pptx")).Select(s => s.Text));
    }

    [Fact]
    public async Task DownloadSendsTheFileAndDeletesItOnlyInTheSlidesFolder()
    {
        var (name, id) = await UserPresentation();
        // TITLE only sends a file that an earlier UPID request has already built in the slides
        // folder.
        await m_site.Get(Page + "?UPID=" + id);
        var title = Path.GetFileName(name);
        var file = Path.Combine(Site.Slides, title + ".pptx");
        var built = File.ReadAllBytes(file);

        var response = await m_site.Client.GetAsync(Page + "?TITLE=" + Uri.EscapeDataString(name));
        Assert.Equal(Site.PptxType, response.Content.Headers.ContentType.MediaType);
        // The header's values are joined before comparing, in case it arrives as more than one.
        Assert.Equal("attachment; filename=" + title + ".pptx", string.Join("", response.Content.Headers.GetValues("Content-Disposition")));
        Assert.Equal(built, await response.Content.ReadAsByteArrayAsync());
        // The file is gone once it has been sent, so each build serves one download.
        Assert.False(File.Exists(file));

        var outside = Path.Combine(Site.Root, "files", title + ".pptx");
        File.WriteAllBytes(outside, built);
        // The same title behind ..\ points at files/, one level above slides. The copy placed
        // there must still exist after the request, so the page deletes only inside the slides
        // folder.
        await m_site.Client.GetAsync(Page + "?TITLE=" + Uri.EscapeDataString("..\\" + title));
        Assert.True(File.Exists(outside));
        // The page leaves this copy in place, so the test removes it itself.
        File.Delete(outside);
    }
}
