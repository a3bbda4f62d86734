using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using Welravia.Web;
using Welravia.Web.Utils;
using Project10.Business.Entities;
using Project10.Service.Client;
using Welravia.Library.Utils;
using System.Text;
using System.Drawing;
using System.Linq;
using Aspose.Slides.Pptx;
using Aspose.Slides;
using Aspose.Slides.Export;
using Aspose.Slides.Util;
using System.IO;
using System.Drawing.Imaging;

/// <summary>
/// Project-specific handling for user presentation management
/// </summary>
public class modules_UserControls_home_private_10_uploadPresentationFile : BasePage
{
    /// <summary>
    /// The ID of the presentation to use for debugging
    /// </summary>
    private const Int32 DEBUG_PRESENTATION_ID = 0;

    public const bool LOG_UPLOAD_PROCESS = false;

    #region Page Controls

    // **************************************************
    // Standard Stuff
    // **************************************************

    protected override void OnInit(EventArgs e)
    {
        // Set before calling base.OnInit so the values are in place when it runs.
        this.CheckUser = true;
        this.CheckPasswordExpiry = false;
        base.OnInit(e);
    }

    /// <summary>
    /// Header of the popup window
    /// </summary>
    protected HtmlGenericControl lblPopupHeader;

    /// <summary>
    /// Presentation name
    /// </summary>
    protected TextBox tbName;

    /// <summary>
    /// Presentation description
    /// </summary>
    protected TextBox tbDescription;

    /// <summary>
    /// Presentation category checkboxlist
    /// </summary>
    protected CheckBoxList cbCategories;

    /// <summary>
    /// Category selection list
    /// </summary>
    protected DropDownList ddlCategories;

    /// <summary>
    /// Div holding selected presentation categories
    /// </summary>
    protected HtmlGenericControl divPresentationCategories;

    /// <summary>
    /// Presentation tags text entry
    /// </summary>
    protected TextBox tbTags;

    /// <summary>
    /// Label indicating maximum file size
    /// </summary>
    protected HtmlGenericControl lblFileSize;

    /// <summary>
    /// Presentation file upload control
    /// </summary>
    protected FileUpload flUpload;

    /// <summary>
    /// Container table for upload view inputs
    /// </summary>
    protected HtmlTable tblUploadView;

    /// <summary>
    /// Container div for presenter tags input
    /// </summary>
    protected HtmlGenericControl divTagsView;

    /// <summary>
    /// Container div for upload view controls
    /// </summary>
    protected HtmlGenericControl divUploadTools;

    /// <summary>
    /// Container div for update view controls
    /// </summary>
    protected HtmlGenericControl divUpdateTools;

    /// <summary>
    /// Hidden data field for maintaning edited item across postbacks
    /// </summary>
    protected HiddenField hdData;

    /// <summary>
    /// Hidden data field for identifying what control the POSTBACK originated from
    /// </summary>
    protected HiddenField hdPostBackClientID;

    #endregion

    #region Properties

    /// <summary>
    /// Presenter categories
    /// </summary>
    public CEPresenterCategory10s m_presenterCategories;

    /// <summary>
    /// Edit item
    /// </summary>
    public CEPresentation10 m_editItem;

    /// <summary>
    /// Presentation directory path
    /// </summary>
    private string m_presentationDirectoryPath;

    /// <summary>
    /// Log
    /// </summary>
    private string m_log;
    #endregion

    #region Properties

    /// <summary>
    /// Retrieve the item to be edited by the user
    /// </summary>
    public CEPresentation10 EditItem
    {
        get
        {
            if (this.m_editItem == null)
            {
                var serializedItem = CUtils.GetFormValueForControl(this.hdData);

                if (CLibraryUtils.ForceString(serializedItem) != "")
                {
                    // The value must be Base64 of MachineKey.Protect output under the purpose
                    // "hdData", as written by saveSerializeData. Changing the purpose string on
                    // one side only makes every postback fail here. Unprotect throws when the
                    // value has been altered on the client.
                    this.m_editItem = CLibraryUtils.Deserialize<CEPresentation10>(Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(serializedItem), "hdData")));
                }

                if (this.m_editItem == null)
                {
                    this.m_editItem = new CEPresentation10();
                }
            }
            return this.m_editItem;
        }

        set
        {
            this.m_editItem = value;
        }
    }

    /// <summary>
    /// Presenter categories
    /// </summary>
    public CEPresenterCategory10s PresenterCategories
    {
        get
        {
            if (this.m_presenterCategories == null)
            {
                // An empty list replaces null so callers can always enumerate it.
                this.m_presenterCategories = CSCPresenterCategory10.Instance().GetByForeignKey(enColPresenterCategory10.Active, true, 0, 0);
            }

            if (this.m_presenterCategories == null)
            {
                this.m_presenterCategories = new CEPresenterCategory10s();
            }
            return this.m_presenterCategories;
        }

        set
        {
            this.m_presenterCategories = value;
        }
    }

    /// <summary>
    /// Maximum file size (in bytes)
    /// </summary>
    public Int32 MaxPresentationFileSize
    {
        // 20MB = 20 * 1024 * 1024
        get { return 20971520; }
    }

    /// <summary>
    /// String value for maximum presentation file size
    /// </summary>
    public String MaxPresentationFileSizeStr
    {
        get
        {
            // 20971520 / 1048576 = 20, so this reads "20 MB".
            return string.Format("{0} MB", Math.Round((decimal)this.MaxPresentationFileSize / (decimal)Math.Pow(1024, 2), 2));
        }
    }

    /// <summary>
    /// Get the user uploaded file
    /// </summary>
    public HttpPostedFile UploadFile
    {
        get
        {
            return this.flUpload.PostedFile;
        }
    }

    /// <summary>
    /// Presentation directory path
    /// </summary>
    public String PresentationDirectoryPath
    {
        get
        {
            if (this.m_presentationDirectoryPath == null)
            {
                this.m_presentationDirectoryPath = ((CProjectHandler10)this.ProjectHandler).PRESENTATION_FILE_PATH_BASE;
            }
            return this.m_presentationDirectoryPath;
        }
    }

    /// <summary>
    /// Flag indicating upload step status
    /// </summary>
    public Boolean IsUploadStep
    {
        // The upload view shows while PresentationID equals DEBUG_PRESENTATION_ID, which is 0.
        // After parsePresentationFile replaces EditItem with the saved item, any other ID switches
        // the page to the keyword view.
        get { return this.EditItem.PresentationID == DEBUG_PRESENTATION_ID; }
    }
    #endregion

    #region Page Events

    /// <summary>
    /// Event that fires when the page is loaded
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Arguments passed with the event</param>
    protected void Page_Load(object sender, EventArgs e)
    {
        this.Response.CacheControl = "Public";

        var isUploadError = false;
        // The license is set on every load, before any Aspose call on this request.
        setLicensePPT();

        if (!this.Page.IsPostBack)
        {
            this.bindCategoriesDDL();
        }
        else
        {
            // Form values are copied into EditItem before any postback action runs, so the upload
            // and keyword save see what the user just typed.
            this.populateItem();
        }
        // Removes every entry with that CategoryID, duplicates included, then rebinds so the
        // category returns to the dropdown.
        if (this.PostbackEventTargetControlID == "clRemoveCategory")
        {
            var argCategoryID = CLibraryUtils.ForceInt(this.PostbackEventArgument, 0);
            var categories = new CEPresentationCategory10s();
            foreach (var item in this.EditItem.PresentationCategories)
            {
                if (item.CategoryID != argCategoryID)
                {
                    categories.Add(item);
                }
            }
            this.EditItem.PresentationCategories = categories;
            this.bindCategoriesDDL();
        }
        else if (this.PostbackEventTargetControlID == "clUpload" || CUtils.GetFormValueForControl(this.hdPostBackClientID) == "clUpload")
        {
            isUploadError = this.processFileUpload();
        }
        else if (CUtils.GetFormValueForControl(this.hdPostBackClientID) == "clUpdate")
        {
            this.saveSlideKeywords();
        }
        // The page binds and re-serialises EditItem last, so the hidden field carries every change
        // made above.
        this.bindPage(isUploadError);
        // Handlers attached in code are not kept between requests, so this one is attached again
        // on each load.
        this.ddlCategories.SelectedIndexChanged += new EventHandler(ddlCategories_SelectedIndexChanged);
    }


    /// <summary>
    /// Process the user uploaded presentation file
    /// </summary>
    /// <returns>The processing output</returns>
    private Boolean processFileUpload()
    {
        // ****************************************************************************************************
        // Validate the uploaded file
        // ****************************************************************************************************
        var errorMessage = "";
        // Returns true on any error and false on success. Page_Load passes the result to bindPage
        // as its error flag.
        if (this.UploadFile == null || CLibraryUtils.ForceString(this.UploadFile.FileName) == "")
        {
            errorMessage = "The presentation file is required.";
        }
        else
        {
            var allowedContentTypes = new List<String>
            {
                "application/vnd.ms-powerpoint", 
                "application/vnd.openxmlformats-officedocument.presentationml.presentation"
            };
            var correctPresentationType = false;
            foreach (var allowedContentType in allowedContentTypes)
            {
                // The content type is the one the browser reported for the file. Case is ignored.
                if (this.UploadFile.ContentType.Equals(allowedContentType, StringComparison.InvariantCultureIgnoreCase))
                {
                    correctPresentationType = true;
                    break;
                }
            }

            if (!correctPresentationType)
            {
                errorMessage = "The uploaded file is not allowed. File must be one of the following types: .ppt, .pptx";
            }
        }

        // ****************************************************************************************************
        // Upload the file
        // **************************************************************************************************** 
        if (errorMessage == "")
        {
            //Upload the file
            var fileName = this.UploadFile.FileName;

            // Check if target process directory exists
            // Note: The root directory for this server doesn't exist after compile, so it must be manually created.
            //       Thus, if the root doesn't exist we'll create it.
            if (!Directory.Exists(this.PresentationDirectoryPath))
            {
                Welravia.Web.Utils.CUtils.CreateDirectory(this.PresentationDirectoryPath);
            }

            // Construct the directory path and file path for the uploaded presentation
            var presentationFileGuid = Guid.NewGuid().ToString();
            var rootDirectoryPath = this.PresentationDirectoryPath;
            // The GUID keeps uploads with the same file name apart. Path.GetExtension keeps ".ppt"
            // or ".pptx" from the client's file name.
            var filePath = string.Format("{0}{1}{2}", rootDirectoryPath, presentationFileGuid, Path.GetExtension(fileName));

            // Create target directory that we are processing in relative to our upload directory
            Welravia.Web.Utils.CUtils.CreateDirectory(rootDirectoryPath);

            // Save the user file upload to the local server
            this.UploadFile.SaveAs(filePath);

            try
            {
                return this.parsePresentationFile(rootDirectoryPath, filePath);
            }
            catch (Exception)
            {
                // The file could not be read as a presentation: remove it and the slide thumbnails made from it
                foreach (var thumbnailFilePath in Directory.GetFiles(rootDirectoryPath, presentationFileGuid + "_*.png"))
                {
                    CUtils.DeleteFile(thumbnailFilePath);
                }
                CUtils.DeleteFile(filePath);
                this.ScriptExecute("ValidationError", string.Format("parent_util_alert('{0}', 'Upload failure.');", CUtils.JSEncodeV2("The presentation upload has failed, there may be an issue with one of the slides.")));
                return true;
            }
        }
        else
        {
            this.ScriptExecute("ValidationError", string.Format("parent_util_alert('{0}', 'Validation Error');", CUtils.JSEncodeV2(errorMessage)));
            return true;
        }
    }

    public static String CompactWhitespaces(String s)
    {
        StringBuilder sb = new StringBuilder(s);      
        CompactWhitespaces(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Eliminates all surplus whitespace characters in a string. All sequences of whitespace characters are 
    /// replaced with a single space character. This includes tabs, line feeds, formfeeds, carriage      
    /// returns, nbsp's and all unicode-encoded whitespace characters.
    /// </summary>
    public static void CompactWhitespaces(StringBuilder sb)
    {
        // An empty builder is returned as is. A builder holding only whitespace is cut to length 0
        // below.
        if (sb.Length == 0)
            return;

        int i = 0;
        // first, discard all whitespaces at the beginning of the string
        for (; i < sb.Length; i++)
        {
            if (!Char.IsWhiteSpace(sb[i]))
                break;
        }

        if (i == sb.Length)
        {
            sb.Length = 0;
            return;
        }

        // last, discard all whitespaces at the end of the string
        int j = sb.Length - 1;
        // This loop always stops at or after i, because sb[i] is known not to be whitespace.
        for (; j >= 0; j--)
        {
            if (!Char.IsWhiteSpace(sb[j]))
                break;
        }

        // The in-place copy works because the write index never passes the read index k. For
        // example, "  a \t b  " becomes "a b".
        int curSbIndx = 0;
        bool foundWhitespaceSequence = false;
        for (int k = i; k <= j; k++)
        {
            if (Char.IsWhiteSpace(sb[k]))
            {
                if (!foundWhitespaceSequence)
                {
                    // in a string with continuous whitespace sequence, copy first whitespace char to destination
                    // then just skip the sequence
                    foundWhitespaceSequence = true;
                    // Every whitespace run, tabs and non-breaking spaces included, becomes one
                    // plain space.
                    sb[curSbIndx] = ' '; // always use normal space whitespace
                    curSbIndx++;
                }
            }
            else
            {
                foundWhitespaceSequence = false;
                // copy ordinary characters to destination
                sb[curSbIndx] = sb[k];
                curSbIndx++;
            }
        }
        // runtime complexity: O(n), where n = complexity of s+1

        // cut the unused chars from destination string
        sb.Length = curSbIndx;
    }

    /// <summary>
    /// Parse the uploaded presentation file
    /// </summary>
    /// <param name="rootDirectoryPath">The root directory path to the file</param>
    /// <param name="filePath">The file path to the uploaded file</param>
    /// <returns></returns>
    private Boolean parsePresentationFile(string rootDirectoryPath, string filePath)
    {

        // ****************************************************************************************************
        // Parse the upload presentation file
        // **************************************************************************************************** 
        var presentationToBeParsed = new PresentationEx(filePath);

        var slideTags = "";

        // ********************
        // Presentation Keywords
        // ********************

        var presentationTitle = presentationToBeParsed.DocumentProperties.Title;

        // Commas become semicolons in both the document keywords and the stored tags. For example,
        // "a, b" is stored as "a; b".
        slideTags = this.EditItem.Tags.Replace(',', ';');

        presentationToBeParsed.DocumentProperties.Keywords = slideTags;

        // A name the user typed replaces the document's own Title property.
        if (this.EditItem.Name != "")
        {
            presentationTitle = this.EditItem.Name;
        }

        // ********************
        // Update presentation item
        // ********************
        this.EditItem.Tags = slideTags;
        this.EditItem.PresentationFile = filePath;
        this.EditItem.Name = presentationTitle;
        this.EditItem.FirstSlide = 0;
        this.EditItem.PresentationSlides = new CESlide10s();
        this.EditItem.PresentationSlideTexts = new CESlideText10s();

        var presentationSlideNo = 0;

        // The index in this pattern is the slide's position in Slides, counted from 0, not its
        // SlideId. For example: base + guid + "_0.png", "_1.png", and so on.
        var thumbnailFileNamePattern = rootDirectoryPath + Path.GetFileNameWithoutExtension(this.EditItem.PresentationFile) + "_{0}" + ".png";
        List<string> tempFilesPath = new List<string>();

        foreach (SlideEx slide in presentationToBeParsed.Slides)
        {
            // ********************
            // TAGS for the current slide
            // ********************
            var currentSlideTagsAsString = "";
            foreach (String tag in slide.Tags)
            {
                currentSlideTagsAsString += tag;
            }

            // ********************
            // Save new records
            // ********************

            var slideToSave = new CESlide10();
            // The slide name holds the Aspose SlideId as text, not the position of the slide.
            slideToSave.Name = slide.SlideId.ToString();
            slideToSave.UsedCount = 0;
            slideToSave.Downvotes = 0;
            slideToSave.Upvotes = 0;
            slideToSave.Tags = currentSlideTagsAsString;
	        

            // Create the slide preview thumbnail file
            var currentThumbnailFilePath = string.Format(thumbnailFileNamePattern, presentationSlideNo);
            // A scale of 1.0 on both axes renders the thumbnail at the slide's full size.
            using (var thumbnailImage = slide.GetThumbnail(1.0f, 1.0f))
            using (var thumbnailFile = File.Create(currentThumbnailFilePath))
            {
                thumbnailImage.Save(thumbnailFile, ImageFormat.Png);
                tempFilesPath.Add(currentThumbnailFilePath);
            }

            // ********************
            // Extract slide text
            // ********************
            slideToSave.TempThumbnailFilePath = currentThumbnailFilePath;

            this.EditItem.PresentationSlides.Add(slideToSave);


            var slideTextToSave = new CESlideText10();
            slideTextToSave.Text = "";
            // Extract text from JUST the specified slide. Task #1957
            TextFrameEx[] textList = PresentationScanner.GetAllTextFrames(presentationToBeParsed, false);
            for (int j = textList.Length - 1; j >= 0; j--)
            {
                if (textList[j].Slide.SlideId == slide.SlideId)
                {
                    foreach (ParagraphEx paragraph in textList[j].Paragraphs)
                    {
                        foreach (PortionEx portion in paragraph.Portions)
                        {
                            var wsTrimmedText = CompactWhitespaces(portion.Text) + " ";

                            // A portion that is empty or only whitespace compacts to "", and with
                            // the appended space its length is 1, so it is skipped. Any portion
                            // with visible text gives a length of at least 2.
                            if (wsTrimmedText.Length >= 2)
                            {
                                slideTextToSave.Text += wsTrimmedText;
                            }
                        }
                    }
                }
            }
            this.EditItem.PresentationSlideTexts.Add(slideTextToSave);

            presentationSlideNo++;
        }

        // ********************
        // Create presentation and extract slide and presentation data for indexing in the database
        // ********************

        this.EditItem.IsConfigureFirstSlideSave = true;
        this.EditItem = CSCPresentation10.Instance().Save(CAppManager.AppSettings, this.EditItem, "save", true);
        
        // The final file goes in a folder named after the new PresentationID. For example, ID 42
        // gives base\42\42.pptx, and the next line creates that folder first.
        var finalSaveFilePath = string.Format("{0}\\{1}\\{1}.pptx", this.PresentationDirectoryPath, this.EditItem.PresentationID);
        
        Welravia.Web.Utils.CUtils.CreateDirectory(this.PresentationDirectoryPath + this.EditItem.PresentationID);

        var success = true;
        try
        {
            // Only ArgumentOutOfRangeException is handled here. Other exceptions from Save
            // propagate to the catch in processFileUpload.
            presentationToBeParsed.Save(finalSaveFilePath, SaveFormat.Pptx, new PptxOptions());
        }
        catch (ArgumentOutOfRangeException)
        {
            success = false;
            this.ScriptExecute("ValidationError", string.Format("parent_util_alert('{0}', 'Upload failure.');", CUtils.JSEncodeV2("The presentation upload has failed, there may be an issue with one of the slides.")));
        }
        

        if (success)
        {
            // The stored path is relative to the presentation base, for example "42/42.pptx".
            this.EditItem.PresentationFile = string.Format("{0}/{0}.pptx", this.EditItem.PresentationID);
            this.EditItem = CSCPresentation10.Instance().Save(
                CAppManager.AppSettings,
                this.EditItem,
                "save - updated presentation file path");

            foreach (CEPresentationCategory10 item in this.EditItem.PresentationCategories)
            {
                item.PresentationID = this.EditItem.PresentationID;
                CSCPresentationCategory10.Instance().Save(CAppManager.AppSettings, item, "save");
            }

            foreach (CESlide10 slide in this.EditItem.PresentationSlides)
            {
                try
                {
                    String tempThumbnailFilePath = slide.TempThumbnailFilePath;
                    if (tempThumbnailFilePath != null)
                    {
                        String tempThumbnailFile = Path.GetFileName(tempThumbnailFilePath);
                        // Each thumbnail moves from its GUID-based name to base + SlideID +
                        // ".png", using the SlideID held by the item returned from the first Save.
                        // bindTagsView builds its image URLs from the same SlideID.
                        File.Move(rootDirectoryPath + tempThumbnailFile, this.PresentationDirectoryPath + slide.SlideID + Path.GetExtension(tempThumbnailFile));
                    }
                }
                catch (Exception)
                {
                    // On a failed move, the temporary thumbnails, the saved record, the ID folder
                    // and the uploaded GUID file are removed before the error is shown.
                    foreach (string tempPath in tempFilesPath)
                    {
                        CUtils.DeleteFile(tempPath);
                    }
                    CSCPresentation10.Instance().Delete(CAppManager.AppSettings, this.EditItem);
                    CUtils.DeleteDirectory(this.PresentationDirectoryPath + this.EditItem.PresentationID);
                    CUtils.DeleteFile(filePath);
                    ScriptExecute("ValidationError", string.Format("parent_util_alert('{0}', 'Upload failure.');", CUtils.JSEncodeV2("The presentation upload has failed, there may be an issue with one of the slides.")));
                    return true;
                }
            }
            presentationToBeParsed = null;
            // The uploaded GUID-named file is no longer needed, because the presentation now lives
            // under its ID folder.
            CUtils.DeleteFile(filePath);
        }
        else
        {
            foreach (string tempPath in tempFilesPath)
            {
                CUtils.DeleteFile(tempPath);
            }
            CSCPresentation10.Instance().Delete(CAppManager.AppSettings, this.EditItem);
            CUtils.DeleteDirectory(this.PresentationDirectoryPath + this.EditItem.PresentationID);
            CUtils.DeleteFile(filePath);
            ScriptExecute("ValidationError", string.Format("parent_util_alert('{0}', 'Upload failure.');", CUtils.JSEncodeV2("The presentation upload has failed, there may be an issue with one of the slides.")));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Event that fires when a category selection is made
    /// </summary>
    /// <param name="sender">The object that triggered the event</param>
    /// <param name="e">Arguments passed with the event</param>
    protected void ddlCategories_SelectedIndexChanged(object sender, EventArgs e)
    {
        var categoryID = CLibraryUtils.ForceInt(CUtils.GetFormValueForControl(this.ddlCategories), 0);
        if (categoryID != 0)
        {
            CEPresenterCategory10 selectedItem = null;
            foreach (var item in this.PresenterCategories)
            {
                if (item.CategoryID == categoryID)
                {
                    selectedItem = item;
                    break;
                }
            }

            if (selectedItem != null)
            {
                // Only IDs found in the active categories are added. An ID of 0 from the
                // placeholder item is ignored.
                this.EditItem.PresentationCategories.Add(new CEPresentationCategory10() { CategoryID = selectedItem.CategoryID });
                this.bindCategoriesDDL();
                this.bindPage(false);
            }
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Bind method for presenter categories dropdown list
    /// </summary>
    private void bindCategoriesDDL()
    {
        //Handle data source binding for category selection DDL ASCX
        var categories = this.PresenterCategories.Where(x => !this.EditItem.PresentationCategories.Any(o => o.CategoryID == x.CategoryID));
        CUtils.BindDropdownList(this.ddlCategories, categories, CUtils.GetPropertyName<CEPresenterCategory10>(o => o.Name), CUtils.GetPropertyName<CEPresenterCategory10>(o => o.CategoryID), this.ddlCategories.SelectedValue, true, "-- Select a Category --", "0");
        //Build html for selected categories
        var presentationCategories = new StringBuilder();

        if (this.EditItem.PresentationCategories.Any())
        {
            presentationCategories.Append("<ul>");
            // Each Remove link posts back as "clRemoveCategory" with the CategoryID as its
            // argument, which Page_Load handles.
            var listItemFormat = "<li>{0}<a data-role='button' data-inline='true' data-mini='true' data-icon='delete' onclick=\"__doPostBack('clRemoveCategory', '{1}');\">Remove</a></li>";
            foreach (var item in this.EditItem.PresentationCategories)
            {
                CEPresenterCategory10 categoryItem = null;

                foreach (var element in this.PresenterCategories)
                {
                    if (element.CategoryID == item.CategoryID)
                    {
                        categoryItem = element;
                        break;
                    }
                }
                // A chosen category missing from the active list is left out of the list, but it
                // stays on the item.
                if (categoryItem != null)
                {
                    presentationCategories.Append(string.Format(listItemFormat, categoryItem.Name.HtmlEncode(), item.CategoryID));
                }
            }
            presentationCategories.Append("</ul>");
        }
        divPresentationCategories.InnerHtml = presentationCategories.ToString();
    }

    /// <summary>
    /// Bind method for uploaded presentation data
    /// </summary>
    /// <param name="isError">Does the page have an error state</param>
    private void bindPage(Boolean isError)
    {
        if (isError == false)
        {
            this.lblFileSize.InnerText = String.Format("File (Maximum Size: {0})", this.MaxPresentationFileSizeStr);

            this.bindItem();
            this.saveSerializeData();

            var isUploadStep = this.IsUploadStep;
            this.tblUploadView.Visible = isUploadStep;
            this.divTagsView.Visible = !isUploadStep;
            this.divUploadTools.Visible = isUploadStep;
            this.divUpdateTools.Visible = !isUploadStep;
            this.lblPopupHeader.InnerText = isUploadStep ? "Upload Presentation" : "Enter Keywords";
            if (!isUploadStep)
            {
                this.bindTagsView();
            }
            // Cleared so the next postback is not treated as an upload or update unless the client
            // sets the field again.
            this.hdPostBackClientID.Value = "";
        }
        else
        {
            // On error the item is not rebound or re-serialised; only the client alertFailed call
            // is queued.
            this.ScriptExecute("Failed Presentation", "alertFailed();");
        }
    }

    /// <summary>
    /// Bind function for slide info view controls
    /// </summary>
    private void bindTagsView()
    {
        var slideTags = new StringBuilder();
        slideTags.Append("<table id='tblTagsView' class='TableStandard TableStandardPopup' border='0' cellpadding='0' cellspacing='0' style='width: 100%; padding-top:35px;'>");

        var isOddItem = false;
        var rowStarted = false;
        var slideNumber = 0;
        // Displaylist of keyword textboxes and thumbnails
        if (this.EditItem.PresentationSlides != null)
        {
            var templateSlideInfo = "";

            var slideThumbnailURL = this.ConstructDownloadFileURL(@"slides\TOKEN_SLIDE_ID.png");

            templateSlideInfo = "<td class='PresenterSlideUploadTagCell' valign='top' align='center'> <table class='NoTableStyle' border='0' cellpadding='0' cellspacing='0'>" +
            "         <tr>"+
            "             <td valign='top'><div class='PresenterSlideNumberLabel' style='margin-right:5px; font-size: 33px;'>TOKEN_SLIDE_NO</div></td>"+
            "             <td valign='top'>"+
            "                 <div class='InlineBlock'>"+
            "                     <div class='PresenterSlideThumbnail'><a target='blank' title='Download Slide' data-role='none' href='" + slideThumbnailURL + "'><img width='250' height='188' alt='' src='" + slideThumbnailURL + "' style='border:1px solid #CCCCCC;' /></a></div>"+
            "                     <input name='tbTagSlide_TOKEN_SLIDE_ID' type='text' maxlength='100' data-mini='true' placeholder='Keywords' value=\"TOKEN_TAGS_TEXT\" />"+
            "                 </div>"+
            "             </td>"+
            "         </tr>"+
            " </table></td>";

            // Application tokens are replaced first. The slide tokens then become format
            // placeholders {0} to {2} for string.Format below.
            templateSlideInfo = CUtils.ReplaceApplicationTokens(templateSlideInfo);

            templateSlideInfo = templateSlideInfo.Replace("TOKEN_SLIDE_ID", "{0}");
            templateSlideInfo = templateSlideInfo.Replace("TOKEN_SLIDE_NO", "{1}");
            templateSlideInfo = templateSlideInfo.Replace("TOKEN_TAGS_TEXT", "{2}");
            foreach (var item in this.EditItem.PresentationSlides)
            {
                // Three slides per row, so 7 slides give rows of 3, 3 and 1. The row class
                // alternates each time a row is closed.
                if (slideNumber % 3 == 0)
                {
                    if (rowStarted)
                    {
                        slideTags.Append("</tr>");

                        rowStarted = false;
                        isOddItem = !isOddItem;
                    }

                    slideTags.Append(string.Format("<tr class='{0}'>", isOddItem ? "TableRowOdd" : "TableRowEven"));
                    rowStarted = true;
                }

                // ********************
                // Keywords (aka "tags") for this slide
                // ********************
                slideTags.Append(string.Format(templateSlideInfo, item.SlideID, slideNumber + 1, item.Tags.HtmlEncode()));

                slideNumber++;
            }

            if (rowStarted)
            {
                slideTags.Append("</tr>");
            }
        }

        slideTags.Append("</table>");

        this.divTagsView.InnerHtml = slideTags.ToString();
    }

    /// <summary>
    /// Bind Method for entered presentation data
    /// </summary>
    private void bindItem()
    {
        this.tbName.Text = CLibraryUtils.ForceString(this.EditItem.Name);
        this.tbDescription.Text = CLibraryUtils.ForceString(this.EditItem.Description);
        this.tbTags.Text = CLibraryUtils.ForceString(this.EditItem.Tags);
    }

    /// <summary>
    /// Populate the item with updated data
    /// </summary>
    private void populateItem()
    {
        this.EditItem.Name = CLibraryUtils.ForceString(CUtils.GetFormValueForControl(this.tbName)).Trim();
        this.EditItem.Description = CLibraryUtils.ForceString(CUtils.GetFormValueForControl(this.tbDescription)).Trim();
        this.EditItem.Tags = CLibraryUtils.ForceString(CUtils.GetFormValueForControl(this.tbTags)).Trim();

        if (!this.IsUploadStep)
        {
            // Keeps the loop below from running on a null list when the item has no slides.
            if (this.EditItem.PresentationSlides == null)
            {
                this.EditItem.PresentationSlides = new CESlide10s();
            }
            foreach (var item in this.EditItem.PresentationSlides)
            {
                // The field name must match the tbTagSlide_ inputs that bindTagsView renders. A
                // missing field gives an empty tag string.
                var formID = string.Format("tbTagSlide_{0}", item.SlideID);
                item.Tags = CLibraryUtils.ForceString(this.Request.Form[formID], "").Trim();
            }
        }
    }

    /// <summary>
    /// Load the assemblies to enable Aspose ppt parsing
    /// </summary>
    private void setLicensePPT()
    {
        License license = new License();
        license.SetLicense(CAppManager.FilePathBase + "license\\Aspose.Slides.lic");
    }

    /// <summary>
    /// Save the serialized item, protected from changes on the client, for post back processing
    /// </summary>
    private void saveSerializeData()
    {
        // The purpose "hdData" must match the one EditItem passes to MachineKey.Unprotect. The
        // whole item, slides and texts included, rides in this hidden field between the upload and
        // keyword steps.
        this.hdData.Value = Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(CLibraryUtils.Serialize<CEPresentation10>(this.EditItem)), "hdData"));
    }

    /// <summary>
    /// Save method for update keywords for presentation
    /// </summary>
    private void saveSlideKeywords()
    {
        try
        {
            if (this.EditItem.PresentationSlides != null)
            {
                for (int i = 0; i < this.EditItem.PresentationSlides.Count; i++)
                {
                    CESlide10 slide = this.EditItem.PresentationSlides[i];
                    // PresentationSlideTexts is indexed in step with PresentationSlides.
                    // parsePresentationFile adds exactly one text per slide in the same loop, so
                    // entry i of each list belongs to the same slide.
                    CESlideText10 slideText = this.EditItem.PresentationSlideTexts[i];
                    slide = CSCSlide10.Instance().Save(CAppManager.AppSettings, slide, "save - keywords");
                    slideText.SlideID = slide.SlideID;
                    // Keywords are copied from the tags that the slide Save returned, after
                    // SlideID links the text to the saved slide.
                    slideText.Keywords = slide.Tags;
                    slideText = CSCSlideText10.Instance().Save(CAppManager.AppSettings, slideText, "save - SlideText");
                }
            }
        }
        catch (Exception)
        {
            this.ScriptExecute("SaveError", string.Format("parent_util_alert('{0}', 'Error');", CUtils.JSEncodeV2("An unexpected error has occurred while processing your request. Please try again.")));
            return;
        }
        this.ScriptExecute("ClosePopup", "closePopup(true);");
    }

    /// <summary>
    /// Log an indexing step to a log file for debogging
    /// </summary>
    /// <param name="logFilePath">The path to the log file</param>
    /// <param name="msg">The message to log</param>
    private void logUploadStep(String logFilePath, String msg)
    {
    }
    #endregion
}
