/*
 * Builds a PowerPoint file from a user presentation's chosen slides, or sends back a file built
 * earlier. A request with UPID builds the file: it opens each distinct source file once, links
 * every slide entry to its opened source, then copies the slides and their masters into a new deck
 * in sort order. It saves the deck under the slides folder and sets a short-lived cookie holding
 * its name. A later request with TITLE set to that name sends the saved file as an attachment and
 * then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Aspose.Slides.Pptx;
using Aspose.Slides.Export;
using System.Collections.Concurrent;
using Project10.Service.Client;
using Project10.Business.Entities;

public partial class modules_UserControls_home_private_10_Download_Presentation : BasePage
{
    /// <summary>
    /// Filled from the UPID query value just before the build runs.
    /// </summary>
    private int UserPresID;

    protected void Page_Load(object sender, EventArgs e)
    {
            // The folder must exist before a build saves into it or a download reads from it.
            if (!Directory.Exists(PRESENTATION_FILE_PATH_BASE))
            {
                Welravia.Web.Utils.CUtils.CreateDirectory(PRESENTATION_FILE_PATH_BASE);
            }

            bindPage();
    }

    private void bindPage()
    {
        Aspose.Slides.License license = new Aspose.Slides.License();
        // The license is applied on every request, before any Aspose presentation is created or
        // saved.
        license.SetLicense(CAppManager.FilePathBase + "license\\Aspose.Slides.lic");
        
        // UPID wins over TITLE. If neither value is present, the page writes nothing of its own. A
        // non-numeric UPID makes int.Parse throw.
        string UPID = Request.QueryString["UPID"];
        if (UPID != null)
        {
            UserPresID = int.Parse(UPID);
            buildUserPresentation(UserPresID);
        }
        else
        {
            string TITLE = Request.QueryString["TITLE"];
            if (TITLE != null)
            {
                downloadUserPresentation(TITLE);
            }
        }
    }

    private void downloadUserPresentation(string title)
    {
        // Only the file-name part of the title is kept, so "x\\y" becomes "y" and the path stays
        // inside the slides folder.
        title = Path.GetFileName(title);
        string presentationFilePath = PRESENTATION_FILE_PATH_BASE + title + ".pptx";

        Response.Clear();
        Response.ContentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
        Response.AppendHeader("Content-Disposition", "attachment; filename=" + title + ".pptx");
        // The file is flushed to the client before the delete below, so each built file can be
        // downloaded only once.
        Response.TransmitFile(presentationFilePath);
        HttpContext.Current.Response.Flush();
        HttpContext.Current.Response.SuppressContent = true;
        HttpContext.Current.ApplicationInstance.CompleteRequest();
        File.Delete(presentationFilePath);
    }

    /// <summary>
    /// Ends in a backslash so that file names and relative URLs can be appended directly.
    /// </summary>
    private readonly string PRESENTATION_FILE_PATH_BASE = string.Format("{0}{1}\\", CAppManager.ProjectFilePathBase, "slides");

    private void buildUserPresentation(int _UserPresID)
    {
        PresentationEx result = new PresentationEx();
        // A new PresentationEx starts with one blank slide; removing it leaves only the cloned
        // slides.
        result.Slides.RemoveAt(0);

        CESlideUserPresentation10s slideUserPresentations = CSCSlideUserPresentation10.Instance().GetByForeignKey(0, _UserPresID, 0, enColSlideUserPresentation10.SortOrder, true, 0, 0);
        CESlide10s slides = CSCSlide10.Instance().GetByForeignKey(0, _UserPresID);
        CEPresentation10s presentations = CSCPresentation10.Instance().GetByForeignKey(_UserPresID);
        // Sized to the number of entries, which is the most distinct source files there can be.
        PresentationEx[] presentationExs = new PresentationEx[slideUserPresentations.Count];

        // Maps each SlideUserPresentationID to its opened source deck.
        Dictionary<int, PresentationEx> presentationLookupTable = new Dictionary<int, PresentationEx>();
        // Maps a source path to its slot in presentationExs, so a file shared by several entries
        // is opened once.
        Dictionary<string, int> presentationUrlLookupTable = new Dictionary<string, int>();

        string presentationName = CSCUserPresentation10.Instance().GetByPrimaryKey(_UserPresID).Name;
        string presentationFilePath = PRESENTATION_FILE_PATH_BASE + Path.GetFileName(presentationName) + ".pptx";
        int index = 0;
        string url;
        foreach (var presentation in presentations)
        {
            foreach (var slide in slides)
            {
                foreach (var slideUserPresentation in slideUserPresentations)
                {
                    if (slide.SlideID == slideUserPresentation.SlideID && slide.PresentationID == presentation.PresentationID)
                    {
                        url = presentation.PresentationFile;
                        // A set Version selects a versioned copy: PresentationID 7 with Version 3
                        // gives "7/7_version_3.pptx".
                        if (slideUserPresentation.Version != null)
                        {
                            url = presentation.PresentationID + "/" + presentation.PresentationID + "_version_" + slideUserPresentation.Version + ".pptx";
                        }

                        if (!presentationUrlLookupTable.ContainsKey(url))
                        {
                            presentationUrlLookupTable.Add(url, index);

                            presentationExs[index] = new PresentationEx(PRESENTATION_FILE_PATH_BASE + url);

                            presentationLookupTable.Add(slideUserPresentation.SlideUserPresentationID, presentationExs[index]);
                            index++;
                        }
                        else
                        {
                            presentationLookupTable.Add(slideUserPresentation.SlideUserPresentationID, presentationExs[presentationUrlLookupTable[url]]);
                        }
                    }
                }
            }
        }

        // This second pass follows the SortOrder ordering of the fetched entries, so slides appear
        // in the user's chosen order.
        foreach (var slideUserPresentation in slideUserPresentations)
        {
            CESlide10 curSlide = null;
            foreach (var slide in slides)
            {
                if (slide.SlideID == slideUserPresentation.SlideID)
                {
                    curSlide = slide;
                    break;
                }
            }
            CEPresentation10 curPresentation = null;
            foreach (var presentation in presentations)
            {
                if (curSlide != null && presentation.PresentationID == curSlide.PresentationID)
                {
                    curPresentation = presentation;
                    break;
                }
            }
            // Entries whose slide or presentation was not returned are left out of the output.
            if (curSlide == null || curPresentation == null)
            {
                continue;
            }

            // The slide record's Name holds the slide's id inside the source file, and OldID
            // overrides it. Either one throws if it is not numeric.
            uint slideId = uint.Parse(curSlide.Name);
            if (slideUserPresentation.OldID != null)
            {
                slideId = uint.Parse(slideUserPresentation.OldID);
            }
            SlideEx curSlideEx = presentationLookupTable[slideUserPresentation.SlideUserPresentationID].GetSlideById(slideId);

            MasterSlideExCollection destMasters = result.Masters;
            // The source master is cloned first, so the cloned slide can be attached to a master
            // in the target deck.
            int idx = destMasters.AddClone(curSlideEx.LayoutSlide.MasterSlide);

            result.Slides.AddClone(curSlideEx, destMasters[idx]);
        }

        // The deck is only written to disk here. The client fetches it later with a TITLE request.
        result.Save(presentationFilePath, SaveFormat.Pptx);
        
        //create cookie to indicate ppt version has finished generating
        HttpCookie cookie = new HttpCookie("DOWNLOAD_COMPLETE");
        // The cookie carries the name the client can send back as TITLE. It expires after one
        // minute.
        cookie.Value = presentationName;
        cookie.Expires = DateTime.Now.AddMinutes(1);
        Response.Cookies.Add(cookie);

        // Flushing sends the headers and the cookie, and SuppressContent keeps the page markup
        // from being sent.
        HttpContext.Current.Response.Flush();
        HttpContext.Current.Response.SuppressContent = true;
        HttpContext.Current.ApplicationInstance.CompleteRequest();
    }
}
