/*
 * Lets a signed-in user reorder the slides of a stored presentation and swap some of them for
 * slides from an uploaded PowerPoint file. On the first request the existing slide thumbnails are
 * rendered from the PID and SID query values. An upload postback stores the file, extracts a
 * thumbnail and text per slide, keeps a .pptx copy and shows the uploaded slides beside the
 * existing ones. The edited item travels between requests in hdData, protected with MachineKey.
 * Saving merges existing and uploaded slides in the order posted by the client into a new file
 * that overwrites the stored one, reuses left-out slide rows for replacements and deletes the
 * rest, then rewrites thumbnails, slide texts and the presentation's first-slide id.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Project10.Business.Entities;
using Project10.Business.Entities.Generated;
using Project10.Service.Client;
using Project10.Service.Client.Generated;

using Welravia.Library.Utils;
using Welravia.Web.Utils;

using Aspose.Slides;
using Aspose.Slides.Export;
using Aspose.Slides.Pptx;
using Aspose.Slides.Util;

using System.Drawing;
using System.Drawing.Imaging;


public partial class modules_UserControls_home_private_10_Replace_Slide : BasePage
{
    #region Debug Constants

    /// <summary>
    /// IsUploadStep compares the edited item's PresentationID with this value, so an item whose
    /// PresentationID is 0 counts as the upload step.
    /// </summary>
    private const int DEBUG_PRESENTATION_ID = 0;

    #endregion Constants

    #region Constants

    public const bool LOG_UPLOAD_PROCESS = false;

    #endregion Constants
    /// <summary>
    /// Base folder for per-slide thumbnails named '&lt;SlideID&gt;.png' and their
    /// 'version_&lt;n&gt;_&lt;SlideID&gt;.png' copies. It is built from
    /// CAppManager.ProjectFilePathBase and is separate from PresentationDirectoryPath, which holds
    /// the presentation files.
    /// </summary>
    private readonly string PRESENTATION_FILE_PATH_BASE = string.Format("{0}{1}\\", CAppManager.ProjectFilePathBase, "slides");

    #region debug stuff
    protected HtmlGenericControl lblPopupHeader;
    #endregion debug stuff

    #region Form

    protected HtmlGenericControl lblFileSize;
    protected System.Web.UI.WebControls.FileUpload flUpload;
    protected HtmlTable tblUploadView;

    // Tags
    protected HtmlGenericControl lblPresTitle;
    protected HtmlGenericControl divPresView;
    protected HtmlGenericControl divTagsView;

    // Save button
    protected System.Web.UI.WebControls.LinkButton clSave;

    // Tool containers
    protected HtmlGenericControl divUploadTools, divUpdateTools;

    // Hidden Fields
    protected System.Web.UI.WebControls.HiddenField UpdatedPresentation;
    /// <summary>
    /// Keeps the presentation id from the PID query value across postbacks, because the presID
    /// field is set only on the first request; clSave_Click parses it back.
    /// </summary>
    protected System.Web.UI.WebControls.HiddenField CurrentPres;
    /// <summary>
    /// Carries the serialized EditItem between requests; saveSerializeData writes it and the
    /// EditItem getter reads it.
    /// </summary>
    protected System.Web.UI.WebControls.HiddenField hdData;
    /// <summary>
    /// Set on the client to the action being posted ('clUpload' or 'clUpdate'). Page_Load
    /// dispatches on it, and bindPage clears it so the action is not repeated on the next postback.
    /// </summary>
    protected System.Web.UI.WebControls.HiddenField hdPostBackClientID;

    #endregion Form

    #region Other Props

    /// <summary>
    /// Both ids exist only for the current request: they are parsed from the query string on the
    /// first load and read by loadPresentationSortable.
    /// </summary>
    private int presID;
    private int slideID;

    #endregion Other Props

    #region Members

    protected DefaultProfile Profile
    {
        get
        {
            return (DefaultProfile)Context.Profile;
        }
    }

    protected HttpApplication ApplicationInstance
    {
        get { return this.Context.ApplicationInstance; }
    }

    #endregion

    #region Events
    protected override void OnInit(EventArgs e)
    {
        // Check to make sure user has logged in
        CheckUser = true;

        // 8/25/2017 - No need to check for password here as well
        CheckPasswordExpiry = false;
        
        base.OnInit(e);
    }

    public CEPresenterCategory10s m_presenterCategories;
    public CEPresentation10 m_editItem;

    /// <summary>
    /// Deserialized lazily, once per request, from hdData. When hdData is empty or deserialization
    /// yields null, a new empty item is used, so the getter never returns null.
    /// </summary>
    public CEPresentation10 EditItem
    {
        get
        {
            if (m_editItem == null)
            {
                String serializedData = CUtils.GetFormValueForControl(hdData);
                if (CLibraryUtils.ForceString(serializedData) != "")
                {
                    // Base64 text is decoded, checked and decrypted by MachineKey.Unprotect under
                    // the purpose 'hdData', read as UTF-8 and deserialized; a value altered on the
                    // client makes Unprotect throw instead of returning data.
                    m_editItem = CLibraryUtils.Deserialize<CEPresentation10>(Encoding.UTF8.GetString(MachineKey.Unprotect(Convert.FromBase64String(serializedData), "hdData")));
                }

                if (m_editItem == null)
                {
                    m_editItem = new CEPresentation10();
                }

            }
            return m_editItem;
        }
        set { m_editItem = value; }
    }

    /// <summary>
    /// Loaded on first access and cached in m_presenterCategories; an empty collection stands in
    /// when the lookup gives null, so callers never get null.
    /// </summary>
    public CEPresenterCategory10s PresenterCategories
    {
        get
        {
            if (m_presenterCategories == null)
            {
                m_presenterCategories = CSCPresenterCategory10.Instance().GetByForeignKey(enColPresenterCategory10.PresentationType10ID, true);
            }

            if (m_presenterCategories == null)
            {
                m_presenterCategories = new CEPresenterCategory10s();
            }

            return m_presenterCategories;
        }
        set { m_presenterCategories = value; }
    }


    // 20 MB Limit on the file size
    public int MaxPresentationFileSize
    {
        // 20 * 1024 * 1024 bytes.
        get { return 20971520; }
    }

    // "20 MB"
    public String MaxPresentationFileSizeStr
    {
        // Divides by 1024^2 and rounds to two decimals: 20971520 / 1048576 = 20, giving '20 MB'
        // for the upload label built in bindPage.
        get { return String.Format("{0} MB", Math.Round(Convert.ToDecimal(MaxPresentationFileSize) / Convert.ToDecimal(Math.Pow(1024.00, 2)), 2)); }
    }

    /// <summary>
    /// The posted file of the upload control; processFileUpload treats a null value or an empty
    /// file name as no upload.
    /// </summary>
    public HttpPostedFile UploadFile
    {
        get
        {
            return flUpload.PostedFile;
        }
    }


    // Gets or sets the base path of where presentation files will be stored
    private string m_presentationDirectoryPath = null;
    public string PresentationDirectoryPath
    {
        get
        {
            if (m_presentationDirectoryPath == null)
            {
                // Taken from the project handler, which must be a CProjectHandler10 for this cast
                // to succeed, and cached for the rest of the request.
                m_presentationDirectoryPath = ((CProjectHandler10)ProjectHandler).PRESENTATION_FILE_PATH_BASE;
            }

            return m_presentationDirectoryPath;
        }
    }

    /// <summary>
    /// True while EditItem.PresentationID is 0. bindPage then shows the upload table, the uploaded
    /// slide list and the upload tools and titles the popup 'Replace Slides'; otherwise it shows
    /// the update tools and 'Rearrange Presentation'.
    /// </summary>
    public bool IsUploadStep { get { return EditItem.PresentationID == DEBUG_PRESENTATION_ID; } }

    // Used for debugging uploaded presentation
    private string m_log = null;

    #endregion Members

    #region Public
    /// <summary>
    /// Runs on every request in this order: the license, then either first-load rendering of the
    /// existing slides or, on postback, reading posted tags into EditItem, then the action named by
    /// the posted control, and last bindPage. bindPage re-serializes EditItem and hooks the save
    /// handler, so clSave_Click can run in the later postback-event stage.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.CacheControl = "Public";

        // Presentation licensing
        setLicensePPT();

        // Check if the page is a postback
        if (!Page.IsPostBack)
        {
            // PID stands for [P]resentation [ID] 
            presID = int.Parse(Request.QueryString["PID"]);
            // PID must be present and numeric, because int.Parse throws otherwise, and the same
            // holds for SID below; the id is stored here for later postbacks.
            CurrentPres.Value = presID.ToString();

            // SID stands for [S]lide [ID]
            slideID = int.Parse(Request.QueryString["SID"]);

            // Renders the current slides for presID and highlights the slide whose id equals
            // slideID.
            loadPresentationSortable();
        }
        else
        {
            // On postback EditItem comes back from hdData, and populateItem copies posted
            // per-slide tag fields into it when not in the upload step.
            populateItem();
        }

        // Process the file for saving
        if (PostbackEventTargetControlID == "clUpload" || CUtils.GetFormValueForControl(hdPostBackClientID) == "clUpload")
        {
            // The upload can be selected either by the upload button's own event target or by the
            // client-set hidden field.
            processFileUpload();
        }
        else if (CUtils.GetFormValueForControl(hdPostBackClientID) == "clUpdate")
        {
            // Pairs each uploaded slide with its extracted text and closes the popup.
            saveSlideKeywords();
        }

        // Bind the page
        bindPage();
    }

    /// <summary>
    /// Validates the posted file by its non-empty name and its browser-reported MIME type (legacy
    /// .ppt or .pptx), stores it under a new GUID name that keeps the original extension, then
    /// parses it. A validation or parse failure ends in a client-side alert through
    /// parent_util_alert.
    /// </summary>
    private void processFileUpload()
    {

        String strValidationError = "";
        if (UploadFile == null || CLibraryUtils.ForceString(UploadFile.FileName) == "")
        {
            strValidationError = "The presentation file is required.";
        }
        else
        {
            String[] pptFileTypes = { "application/vnd.ms-powerpoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation" };
            bool matchesType = false;
            foreach (String pptFileType in pptFileTypes)
            {
                // The comparison ignores case, so 'Application/VND.ms-powerpoint' also matches.
                if (UploadFile.ContentType.Equals(pptFileType, StringComparison.InvariantCultureIgnoreCase))
                {
                    matchesType = true;
                    break;
                }
            }

            if (!matchesType)
            {
                strValidationError = "The uploaded file is not allowed. File must be one of the following types: .ppt, .pptx";
            }
        }

        // Check to see if we have an error. If not then upload the file.
        if (strValidationError == "")
        {
            String uploadedFileName = UploadFile.FileName;

            // Check if presentation file directory exists, if does not, create it.
            if (!Directory.Exists(PresentationDirectoryPath))
                CUtils.CreateDirectory(PresentationDirectoryPath);

            String fileName = Guid.NewGuid().ToString();
            string presentationDirectory = PresentationDirectoryPath;

            // Example: PresentationDirectoryPath + '<guid>' + '.pptx'. The new GUID keeps uploads
            // from colliding, and parsePresentationFile uses the same GUID to prefix the
            // thumbnails.
            String filepath = string.Format("{0}{1}{2}", presentationDirectory, fileName, Path.GetExtension(uploadedFileName));

            CUtils.CreateDirectory(presentationDirectory);
            UploadFile.SaveAs(filepath);

            // Parse the uploaded file
            try
            {
                parsePresentationFile(presentationDirectory, filepath);
            }
            catch (Exception)
            {
                // The file could not be read as a presentation: remove it and the slide thumbnails made from it
                foreach (string bmpFilePath in Directory.GetFiles(presentationDirectory, fileName + "_*.png"))
                    CUtils.DeleteFile(bmpFilePath);
                // The cleanup pattern matches the '<guid>_<n>.png' names that
                // parsePresentationFile writes, so thumbnails made before the failing slide are
                // removed together with the upload.
                CUtils.DeleteFile(filepath);
                ScriptExecute("ValidationError", "parent_util_alert('" + CUtils.JSEncodeV2("The presentation upload has failed, there may be an issue with one of the slides.") + "', 'Upload failure.');", true);
            }
        }
        else
        {
            // The message is JS-encoded before it is placed inside the quoted script argument.
            ScriptExecute("ValidationError", "parent_util_alert('" + CUtils.JSEncodeV2(strValidationError) + "', 'Validation Error');", true);
        }
    }
  
    /// <summary>
    /// Returns s with leading and trailing whitespace removed and each inner whitespace run turned
    /// into one space; for example '  Big \t\n idea ' becomes 'Big idea'.
    /// </summary>
    public static string CompactWhitespaces(string s)
    {
        // This will create a StringBuilder with enough capacity.
        StringBuilder sb = new StringBuilder(s);

        // Here we do the actual work.
        CompactWhitespaces(sb);

        // Create string froms stringbuilder.
        return sb.ToString();
    }

    /// <summary>
    /// Works in place. It first finds the first and last non-whitespace characters, then copies the
    /// range from start to end forward. The write index final never passes the read index current,
    /// so no character is overwritten before it is read. An empty builder returns at once, and an
    /// all-whitespace builder is cut to length 0.
    /// </summary>
    public static void CompactWhitespaces(StringBuilder sb)
    {
        if (sb.Length == 0)
        {
            return;
        }

        // Locate the first character that isn't whitespace.
        int start = 0;
        for (; start < sb.Length; start++)
        {
            if (!char.IsWhiteSpace(sb[start]))
            {
                break;
            }
        }

        // The string must have been pure whitespace.
        if (start == sb.Length)
        {
            sb.Length = 0;
            return;
        }

        // Locate the last character that isn't whitespace.
        int end = sb.Length - 1;
        for (; end >= 0; end--)
        {
            if (!char.IsWhiteSpace(sb[end]))
            {
                break;
            }
        }

        // final is the write position; wasWhiteSpace records whether the last character written
        // was the single space that stands for a run.
        int final = 0;
        bool wasWhiteSpace = false;

        // Copy contents in place. This is the only way.
        for (int current = start; current <= end; current++)
        {
            // Is this character whitespace?
            if (char.IsWhiteSpace(sb[current]))
            {
                // If the previous was whitespace, we skip it
                // because we are compacting.
                if (!wasWhiteSpace)
                {
                    wasWhiteSpace = true;
                    // Any whitespace kind, such as a tab or newline, is written as a plain space.
                    // Example: 'a \t b' writes 'a' at 0 and a space at 1, skips '\t' and ' ',
                    // writes 'b' at 2, and the length becomes 3.
                    sb[final] = ' ';
                    final++;
                }
            }
            else
            {
                wasWhiteSpace = false;

                // Copy this character.
                sb[final] = sb[current];
                final++;
            }
        }

        // Truncate to the compacted length.
        sb.Length = final;
    }

    /// <summary>
    /// Reads the saved upload and fills EditItem with one CESlide10 and one CESlideText10 per
    /// slide, in slide order, writing a full-size PNG thumbnail for each. It then saves a .pptx
    /// copy into a folder named by EditItem.PresentationID and deletes the original upload.
    /// EditItem.PresentationFile ends up relative ('&lt;PresentationID&gt;/&lt;guid&gt;.pptx') so
    /// clSave_Click can reopen the copy from PresentationDirectoryPath. Exceptions propagate to
    /// processFileUpload, which cleans up.
    /// </summary>
    private void parsePresentationFile(String rootDirectoryPath, String filePath)
    {
        // Load the presentation
        var pres = new PresentationEx(filePath);
        string presentationTags = "";
        // The document title is the default name; a name already on EditItem is kept instead.
        string presentationName = pres.DocumentProperties.Title;

        // The document keywords are cleared, and the .pptx saved below carries that change.
        pres.DocumentProperties.Keywords = presentationTags;

        // Is the presentation name not
        if (EditItem.Name != "")
        {
            presentationName = EditItem.Name;
        }

        EditItem.Tags = presentationTags;
        EditItem.PresentationFile = filePath;
        EditItem.Name = presentationName;
        EditItem.FirstSlide = 0;

        EditItem.PresentationSlides = new CESlide10s();
        EditItem.PresentationSlideTexts = new CESlideText10s();

        // Scan each slide for elements and text then insert
        int slideCount = 0;

        // Thumbnail name pattern '<dir><guid>_{0}.png', filled with the zero-based slide index:
        // slide 0 gives '<guid>_0.png'.
        string bmpFilePathFormatString = rootDirectoryPath + Path.GetFileNameWithoutExtension(EditItem.PresentationFile) + "_{0}.png";

        // Logging
        string uploadLogFilePath = rootDirectoryPath + "Log.txt";
        logUploadStep(uploadLogFilePath, "File: " + EditItem.PresentationFile);

        foreach (SlideEx slide in pres.Slides)
        {
            // Process the slide image
            String slideKeywords = "";
            // Tags are joined with no separator, so 'a' and 'b' give 'ab'.
            foreach (string tag in slide.Tags)
            {
                slideKeywords += tag;
            }

            logUploadStep(uploadLogFilePath, "Slide: " + slideCount);
            CESlide10 presSlide = new CESlide10();
            // The slide's numeric id within this file is kept as text in Name; bindTagsView emits
            // it as '_<id>', and clSave_Click finds the slide again by that id.
            presSlide.Name = slide.SlideId.ToString();
            presSlide.UsedCount = 0;
            presSlide.Downvotes = 0;
            presSlide.Upvotes = 0;

            presSlide.Tags = slideKeywords;

            // Get the thumbnail
            logUploadStep(uploadLogFilePath, "Bitmap start...");
            string bmpFilePath = string.Format(bmpFilePathFormatString, slideCount);
            // GetThumbnail(1, 1) renders at the slide's own size (scale 1 on both axes); the
            // bitmap and the file stream are both disposed after the write.
            using (Bitmap bitmap = slide.GetThumbnail(1, 1))
            using (var bmpFile = File.Create(bmpFilePath))
                bitmap.Save(bmpFile, ImageFormat.Png);
            logUploadStep(uploadLogFilePath, "Bitmap end...");

            presSlide.TempThumbnailFilePath = bmpFilePath;
            EditItem.PresentationSlides.Add(presSlide);

            // Process the slide text
            logUploadStep(uploadLogFilePath, "Slide text...");
            var slideText = new CESlideText10();
            slideText.Text = "";

            // The scanner returns the text frames of the whole presentation on every pass, so they
            // are filtered by SlideId. Walking the array backwards appends frames in the reverse
            // of the scanner's order.
            TextFrameEx[] textFrames = PresentationScanner.GetAllTextFrames(pres, false);
            for (int ss = textFrames.Length - 1; ss >= 0; ss--)
            {
                if (textFrames[ss].Slide.SlideId == slide.SlideId)
                {
                    foreach (ParagraphEx text_paragraph in textFrames[ss].Paragraphs)
                    {
                        foreach (PortionEx text_portion in text_paragraph.Portions)
                        {
                            String portionText = CompactWhitespaces(text_portion.Text) + " ";
                            // Each portion is compacted and given a trailing space. The length
                            // check drops portions that were empty or all whitespace, which leave
                            // just ' '. Example: '  Q3   results ' adds 'Q3 results '.
                            if (portionText.Length >= 2)
                                slideText.Text += portionText;
                        }
                    }
                }
            }

            // Texts are added in the same order as the slides; saveSlideKeywords relies on this
            // when it pairs them by index.
            EditItem.PresentationSlideTexts.Add(slideText);
            logUploadStep(uploadLogFilePath, "Loop end..." + Environment.NewLine);
            // Iterate count
            slideCount++;
        }

        logUploadStep(uploadLogFilePath, "Saving...");
        EditItem.IsConfigureFirstSlideSave = true;

        // Save the presentation again with the updated keywords
        logUploadStep(uploadLogFilePath, "Post process..." + Environment.NewLine);
        // The copy goes to '<PresentationDirectoryPath>\<PresentationID>\<guid>.pptx', so a .ppt
        // upload is converted. The folder is created just before the save.
        string pptxFilePath = string.Format("{0}\\{1}\\{2}.pptx", PresentationDirectoryPath, EditItem.PresentationID, Path.GetFileNameWithoutExtension(filePath));

        CUtils.CreateDirectory(PresentationDirectoryPath + EditItem.PresentationID);
        pres.Save(pptxFilePath, SaveFormat.Pptx);
        pres = null;

        // Reset the presentation path
        EditItem.PresentationFile = string.Format("{0}/{1}.pptx", EditItem.PresentationID, Path.GetFileNameWithoutExtension(filePath));

        foreach (var slide in EditItem.PresentationSlides)
        {
            string tempPath = slide.TempThumbnailFilePath;

            int index = tempPath.IndexOf(@"\slides");
            // Cuts everything up to and including '\slides' plus the following separator (7 + 1
            // characters). For example 'D:\p\slides\<guid>_0.png' gives '<guid>_0.png', which
            // bindTagsView turns into a 'slides\' download URL.
            tempPath = tempPath.Substring(index + 8);

            slide.TempThumbnailFilePath = tempPath;
        }
        // Only the original upload is deleted; the .pptx copy and the thumbnails stay for the tags
        // view and for clSave_Click.
        CUtils.DeleteFile(filePath);
        bindPage();
    }

    /// <summary>
    /// Runs at the end of every Page_Load and after a parse. It re-serializes EditItem into hdData,
    /// so it must come after any change to EditItem for that change to reach the next postback. It
    /// then switches the panels between the upload view and the update view.
    /// </summary>
    private void bindPage()
    {
        // The handler is attached on every request, because event handlers added in code are not
        // kept across postbacks.
        clSave.Click += clSave_Click;

        lblFileSize.InnerText = "Upload Replacement Slides - File (Maximum Size: " + MaxPresentationFileSizeStr + ", Types: .PPT/.PPTX)";

        saveSerializeData();

        bool isUploadStep = IsUploadStep;

        tblUploadView.Visible = isUploadStep;

        divTagsView.Visible = isUploadStep;
        divUploadTools.Visible = isUploadStep;
        divUpdateTools.Visible = !isUploadStep;

        lblPopupHeader.InnerText = isUploadStep ? "Replace Slides" : "Rearrange Presentation";

        if (isUploadStep)
            bindTagsView();

        // Cleared so a later postback from another control does not repeat the upload or update.
        hdPostBackClientID.Value = "";
    }

    /// <summary>
    /// Rebuilds the presentation from the order posted in UpdatedPresentation: a comma-separated
    /// list where a plain number is an existing slide row id and '_&lt;id&gt;' is a slide of the
    /// uploaded copy. Slides are cloned from the stored file or the uploaded copy into a new
    /// presentation in list order, and the result overwrites the stored file. Every row in the new
    /// order is then saved with its new slide id, a fresh thumbnail and rebuilt text, and the first
    /// row becomes the presentation's FirstSlide.
    /// </summary>
    private void clSave_Click(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(UpdatedPresentation.Value))
        {
            String[] sorted = UpdatedPresentation.Value.Split(',');
            List<SlideOrganizer> presSlides = new List<SlideOrganizer>();

            /* First Scan through the slides checking for any changes
             * to the selected slides (_) 
             * 
             * Existing slides are given by their id, replacement slides
             * by an underscore followed by the id of the slide in the uploaded file,
             * for example: new set = [1,2,3,_123,_213,4,_321,5,6,_12,_131];
             * Each entry is placed at its position in the set.
             */
            // Determining if files have been changed
            bool filesChanged = false;
            for (int i = 0; i < sorted.Length; i++)
            {
                if (sorted[i].Substring(0, 1) == "_")
                {
                    // Example: '3,_257,5' gives (3, null, 0), (null, 257, 1) and (5, null, 2), and
                    // filesChanged becomes true because of '_257'.
                    presSlides.Add(new SlideOrganizer(null, uint.Parse(sorted[i].Substring(1)), i));
                    filesChanged = true;
                }
                else
                    presSlides.Add(new SlideOrganizer(int.Parse(sorted[i]), null, i));
            }

            /* Second Scan through the updated slides and save them into project directory */

            string currentPresFolder = PresentationDirectoryPath;

            int presentationID = int.Parse(CurrentPres.Value);
            // The stored PresentationFile is relative to PresentationDirectoryPath, as in
            // parsePresentationFile.
            string currentPath = currentPresFolder + CSCPresentation10.Instance().GetByPrimaryKey(presentationID).PresentationFile;
            // All slide rows currently tied to this presentation; after the filter below, only
            // rows missing from the posted order remain.
            CESlide10s replacedSlides = CSCSlide10.Instance().GetByForeignKey(presentationID, 0);
            // Only the slides left out can be replaced (their rows taken by replacements) or dropped
            replacedSlides.RemoveAll(slide => presSlides.Any(presSlide => presSlide.SlideID == slide.SlideID));

            PresentationEx current = new PresentationEx(currentPath);
            PresentationEx replacements = null;
            PresentationEx newPres = new PresentationEx();
            // A new presentation starts with one empty slide; removing it leaves only the cloned
            // slides, so slide positions match list positions.
            newPres.Slides.RemoveAt(0);

            // The uploaded copy is opened only when at least one '_' entry exists; otherwise
            // replacements stays null and the '_' branch below never runs.
            if (filesChanged)
                replacements = new PresentationEx(currentPresFolder + EditItem.PresentationFile);

            int totalCount = 0;

            // New order
            // Here we are going to setup orderResult
            // so we can update the database properly
            List<CESlide10> orderResult = new List<CESlide10>(sorted.Length);

            // Entries arrive in position order 0, 1, 2 and so on, so each InsertClone at Position
            // and each orderResult.Insert at totalCount appends to the end, and orderResult[i]
            // describes newPres.Slides[i].
            foreach (SlideOrganizer presSlide in presSlides)
            {
                if (presSlide.SlideID != null)
                {
                    //  Replace the slides that we care about first
                    var moveSlide = CSCSlide10.Instance().GetByPrimaryKey(presSlide.SlideID.Value);

                    // The row's Name holds the slide id inside the stored file.
                    SlideEx move = current.GetSlideById(uint.Parse(moveSlide.Name));

                    // Determine if we have a version present for this slide
                    var versions = CSCSlideUserPresentation10.Instance().GetByForeignKey(presSlide.SlideID.Value, 0);
                    string fileName = moveSlide.SlideID + ".png";

                    // When user versions of this slide exist, the current '<SlideID>.png' is kept
                    // as 'version_<n>_<SlideID>.png' before a new thumbnail is written below. n is
                    // the highest Version, or 1 if every Version is null. An older file with that
                    // name is deleted first because File.Move does not overwrite.
                    if (versions.Count > 0)
                    {
                        // Get the highest version
                        int version = versions.Max(x => x.Version) ?? 1;

                        // Overwrite an existing file for this version
                        if (File.Exists(PRESENTATION_FILE_PATH_BASE + "version_" + version + "_" + fileName))
                            File.Delete(PRESENTATION_FILE_PATH_BASE + "version_" + version + "_" + fileName);

                        File.Move(PRESENTATION_FILE_PATH_BASE + fileName, PRESENTATION_FILE_PATH_BASE + "version_" + version + "_" + fileName);
                    }

                    newPres.Slides.InsertClone(presSlide.Position, move);
                    // Cloning gives the slide a new id in newPres, so the row's Name is updated to
                    // match.
                    moveSlide.Name = move.SlideId.ToString();

                    orderResult.Insert(totalCount, moveSlide);
                }
                else if (presSlide.newSlideID != null)
                {
                    // newSlideID is the slide id inside the uploaded copy, taken from the '_<id>'
                    // entry.
                    var addSlide = replacements.GetSlideById(presSlide.newSlideID.Value);

                    CESlide10 replacementSlide = new CESlide10();
                    replacementSlide.Name = presSlide.newSlideID.ToString();
                    replacementSlide.PresentationID = presentationID;
                    replacementSlide.UsedCount = 0;
                    replacementSlide.Downvotes = 0;
                    replacementSlide.Upvotes = 0;
                    replacementSlide.Tags = "";

                    newPres.Slides.InsertClone(presSlide.Position, addSlide);

                    // The first left-out row is reused for this position. It keeps its SlideID,
                    // counts and tags and only takes the new slide id as Name, so the replacement
                    // inherits a removed slide's statistics. Example: with rows 1-6 and order
                    // '1,2,_300,4,5,6', row 3 is left out and becomes the slide at position 2.
                    // With no left-out row, a new CESlide10 with zero counts is added.
                    if (replacedSlides.Count > 0)
                    {
                        replacedSlides[0].Name = replacementSlide.Name;
                        replacementSlide.UsedCount = replacedSlides[0].UsedCount;
                        replacementSlide.Downvotes = replacedSlides[0].Downvotes;
                        replacementSlide.Upvotes = replacedSlides[0].Upvotes;
                        replacementSlide.Tags = replacedSlides[0].Tags;
                        orderResult.Insert(totalCount, replacedSlides[0]);
                        replacedSlides.RemoveAt(0);
                    }
                    else
                        orderResult.Insert(totalCount, replacementSlide);
                }

                totalCount++;
            }

            // Get rid of dropped slides
            foreach (var slide in replacedSlides)
            {
                // Rows still listed were not taken by any replacement, so their thumbnails and
                // rows are deleted. Example: rows 1-6 and '1,2,_300,4,5' reuse row 3 and delete
                // row 6.
                File.Delete(PRESENTATION_FILE_PATH_BASE + slide.SlideID + ".png");
            }
            CSCSlide10.Instance().Delete(CAppManager.AppSettings, replacedSlides);


            // Save newly updated PPT
            newPres.Save(currentPath, SaveFormat.Pptx);

            {
                // Fire through UID and Name and save it back to the database
                // Furthermore, catch the first save result and see if it is the first position, if it is, we need to save that ID back into the
                // First_Slide field in Presentation. Finally, save the PNG and the CESlideText
                int position = 0;
                // Save returns the stored row, so thumbnails, FirstSlide and texts use
                // result.SlideID, which also covers rows that are new.
                foreach (var slide in orderResult)
                {
                    // Name is read again from newPres after it was saved; slide i of newPres
                    // belongs to orderResult[i].
                    slide.Name = newPres.Slides[position].SlideId.ToString();

                    var result = CSCSlide10.Instance().Save(CAppManager.AppSettings, slide, "saved");

                    // Store the current first slide if this is 0, this is so the application can default to first slide
                    if (position == 0)
                    {
                        // FirstSlide is set from the row at position 0 of the new order.
                        var pres = CSCPresentation10.Instance().GetByPrimaryKey(presentationID);
                        pres.FirstSlide = result.SlideID;
                        CSCPresentation10.Instance().Save(CAppManager.AppSettings, pres, "Updated Presentation PID: [" + presentationID + "]");
                    }

                    Bitmap bitmap = newPres.Slides[position].GetThumbnail(1, 1);
                    // Thumbnails go to '<SlideID>.png' under PRESENTATION_FILE_PATH_BASE, the name
                    // that loadPresentationSortable and the version rename also use.
                    string fileName = result.SlideID + ".png";
                    using (var bitmapFile = File.Create(PRESENTATION_FILE_PATH_BASE + fileName))
                        bitmap.Save(bitmapFile, ImageFormat.Png);
                    bitmap.Dispose();

                    // An existing text row for the slide is updated, otherwise a new one is made.
                    // Keywords follow the row's Tags, and Text is rebuilt from scratch with the
                    // same compaction as in parsePresentationFile.
                    var slideText = CSCSlideText10.Instance().GetByForeignKey(result.SlideID).Count > 0 ? CSCSlideText10.Instance().GetByForeignKey(result.SlideID).First() : new CESlideText10();
                    slideText.SlideID = result.SlideID;
                    slideText.Keywords = result.Tags;
                    slideText.Text = "";

                    TextFrameEx[] textFrames = PresentationScanner.GetAllTextFrames(newPres, false);
                    for (int ss = textFrames.Length - 1; ss >= 0; ss--)
                    {
                        if (textFrames[ss].Slide.SlideId == newPres.Slides[position].SlideId)
                        {
                            foreach (ParagraphEx paragraph in textFrames[ss].Paragraphs)
                            {
                                foreach (PortionEx text in paragraph.Portions)
                                {
                                    String portionText = CompactWhitespaces(text.Text) + " ";
                                    if (portionText.Length >= 2)
                                        slideText.Text += portionText;
                                }
                            }
                        }
                    }

                    CSCSlideText10.Instance().Save(CAppManager.AppSettings, slideText, "slide text update");

                    position++;
                }

                // Closes the popup on the client after the loop has saved every row.
                ScriptExecute("Close", "closePopup(true);", true);
            }
        }
    }

    /// <summary>
    /// Renders the uploaded slides as a second sortable list ('replacementSortable') whose items
    /// carry slideid='_&lt;Name&gt;', the format clSave_Click parses. Nothing is rendered when
    /// there are no uploaded slides.
    /// </summary>
    private void bindTagsView()
    {
        if (EditItem.PresentationSlides != null &&
            EditItem.PresentationSlides.Count > 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"<h1>Uploaded Replacement Slides</h1><br/><br/><ul id='replacementSortable' class='sortable list connected' style='list-style: none; overflow: hidden; -webkit-user-select: none; -moz-user-select: none; -ms-user-select: none; user-select: none; width:894px; border: 15px solid #CCCCCC'>");

            int index = 0;

            String fileShell = "";
            String bmpPathShell = ConstructDownloadFileURL("slides\\" + "TOKEN_SLIDE_ID");

            fileShell = @"<li slideid='_TOKEN_SLIDE_NAME' draggable='true' class='' style='padding-top:35px; padding-right: 15px; display: list-item; list-style:none; line-height: 50px; float: left; text-align: center;'><div class='disabled' style='TOKEN_STYLE_ATTR padding:5px; background-color:#FFA300; color:#FCFCFC; display:inline; position:relative; top:-169px;'>TOKEN_SLIDE_NO</div><img width='250' height='188' alt='' src='" + bmpPathShell + @"' style='border:1px solid #CCCCCC;' /></li>";

            // Application tokens are replaced before the TOKEN_* markers become format
            // placeholders {0} to {4} for String.Format below. The template must contain no other
            // braces, or String.Format throws.
            fileShell = CUtils.ReplaceApplicationTokens(fileShell);

            fileShell = fileShell.Replace("TOKEN_SLIDE_ID", "{0}");
            fileShell = fileShell.Replace("TOKEN_SLIDE_NO", "{1}");
            fileShell = fileShell.Replace("TOKEN_TAGS_TEXT", "{2}");
            fileShell = fileShell.Replace("TOKEN_STYLE_ATTR", "{3}");
            fileShell = fileShell.Replace("TOKEN_SLIDE_NAME", "{4}");

            foreach (var slide in EditItem.PresentationSlides)
            {
                string marginStyle = "";
                // The number badge is pulled left as the number gets wider: 10 to 99 get -9px and
                // 100 and up get -18px. For index 9 the number shown is 10.
                if (index + 1 > 99)
                {
                    marginStyle = "margin-right: -18px; ";
                }
                else if (index + 1 > 9)
                {
                    marginStyle = "margin-right: -9px;";
                }

                // The thumbnail path is the relative '<guid>_<n>.png' set in
                // parsePresentationFile, placed after 'slides\' in the download URL; tags are
                // HTML-encoded.
                sb.Append(String.Format(fileShell, slide.TempThumbnailFilePath, index + 1, CUtils.HtmlEncode(slide.Tags), marginStyle, slide.Name));

                index++;
            }
            sb.Append("</ul>");

            divTagsView.InnerHtml = sb.ToString();

            ScriptExecute("Sortable-Init", "bindSortables();", true);

            // Hides the upload table once slides are shown, overriding the visibility set earlier
            // in bindPage.
            tblUploadView.Visible = false;
        }
    }

    /// <summary>
    /// Copies each posted 'tbTagSlide_&lt;SlideID&gt;' field, trimmed, into that slide's Tags; a
    /// missing field gives an empty string. Runs only outside the upload step.
    /// </summary>
    private void populateItem()
    {
        // Check if this is the upload step
        if (!IsUploadStep)
        {
            // Bind the tags
            if (EditItem.PresentationSlides == null)
            {
                EditItem.PresentationSlides = new CESlide10s();
            }

            // Load the previously apllied tags
            foreach (CESlide10 item in EditItem.PresentationSlides)
            {
                item.Tags = CLibraryUtils.ForceString(Request.Form[String.Format("tbTagSlide_{0}", item.SlideID)], "").Trim();
            }
        }
    }

    /// <summary>
    /// Builds the 'presSortable' list of the presentation's stored slides, with 1-based number
    /// badges and thumbnails from 'slides\&lt;SlideID&gt;.png'. Items carry the plain SlideID, the
    /// entry format clSave_Click reads for existing slides. Nothing is rendered when presID is 0.
    /// </summary>
    private void loadPresentationSortable()
    {
        if (presID != 0)
        {
            lblPresTitle.InnerText = CSCPresentation10.Instance().GetByPrimaryKey(presID).Name;

            var presSlides = CSCSlide10.Instance().GetByForeignKey(presID, 0, enColSlide10.Keywords, true);

            StringBuilder sb = new StringBuilder();
            sb.Append(@"<ul id='presSortable' class='sortable list connected' style='list-style: none; overflow: hidden; -webkit-user-select: none; -moz-user-select: none; -ms-user-select: none; user-select: none; width:894px; border: 15px solid #CCCCCC'>");

            int rearrangeIndex = 0;

            foreach (var slide in presSlides)
            {
                String bmpPath = ConstructDownloadFileURL("slides\\" + slide.SlideID + ".png");

                string appendStyle = "";
                // The slide named by the SID query value gets an orange frame, with negative top
                // and bottom margins set against its thicker 5px borders.
                if (slideID == slide.SlideID)
                {
                    appendStyle = "margin-top:-4px; margin-bottom: -4px; border-bottom: 5px solid #FFA300 !important; border-top: 5px solid #FFA300 !important; border-left: 1px solid #FFA300 !important; border-right: 1px solid #FFA300 !important;";
                }
                // Incremented before use, so the first badge shows 1.
                rearrangeIndex++;

                string marginStyle = "";
                if (rearrangeIndex > 99)
                {
                    marginStyle = "margin-right: -18px; ";
                }
                else if (rearrangeIndex > 9)
                {
                    marginStyle = "margin-right: -9px;";
                }

                sb.Append(@"<li slideid='" + slide.SlideID + "' draggable='true' class='' style='padding-top:35px; padding-right: 15px; display: list-item; list-style:none; line-height: 50px; float: left; text-align: center;'><div class='disabled' style='" + marginStyle + @"padding:5px; background-color:#FFA300; color:#FCFCFC; display:inline; position:relative; top:-169px;'>" + rearrangeIndex + @"</div><img width='250' height='188' alt='' src='" + bmpPath + @"' style='" + appendStyle + @" border:1px solid #CCCCCC;' /></li>");
            }

            sb.Append("</ul>");

            divPresView.InnerHtml = sb.ToString();

            ScriptExecute("Sortable-Init", "bindSortables();", true);
        }
    }

    #region Presentation Setup

    private void setLicensePPT()
    {
        License license = new License();
        // Called at the start of every Page_Load, so the license is set before any presentation is
        // opened; the file is read from 'license\Aspose.Slides.lic' under
        // CAppManager.FilePathBase.
        license.SetLicense(CAppManager.FilePathBase + @"license\" + @"Aspose.Slides.lic");
    }
    #endregion

    /// <summary>
    /// The reverse of the EditItem getter: serialize, encode as UTF-8, MachineKey.Protect with the
    /// purpose 'hdData', then Base64. Both purpose strings must match, or Unprotect fails on the
    /// next request.
    /// </summary>
    private void saveSerializeData()
    {
        // Protected from changes on the client, as the replacement file's path is read back from it
        hdData.Value = Convert.ToBase64String(MachineKey.Protect(Encoding.UTF8.GetBytes(CLibraryUtils.Serialize<CEPresentation10>(EditItem)), "hdData"));
    }

    /// <summary>
    /// Sets each uploaded text's SlideID from the slide at the same index, then closes the popup.
    /// An exception in the loop shows an error alert instead and leaves the popup open.
    /// </summary>
    private void saveSlideKeywords()
    {
        try
        {
            // Link the slide texts to their slides
            if (EditItem.PresentationSlides != null)
            {
                for (int i = 0; i < EditItem.PresentationSlides.Count; i++)
                {
                    CESlide10 slide = EditItem.PresentationSlides[i];
                    CESlideText10 text = EditItem.PresentationSlideTexts[i];
                    text.SlideID = slide.SlideID;
                }
            }
        }
        catch (Exception)
        {
            ScriptExecute("SaveError", "parent_util_alert('" + CUtils.JSEncodeV2("An unexpected error has occurred while processing your request. Please try again.") + "', 'Error');", true);
            return;
        }
        ScriptExecute("ClosePopup", "closePopup(true);", true);
    }

    #endregion Public

    #region Debugging and Logging

    private void logUploadStep(String logFilePath, String msg)
    {
    }

    #endregion Debugging and Logging

    /// <summary>
    /// One entry of the posted order, built in clSave_Click. SlideID is set for an existing row and
    /// newSlideID for a slide of the uploaded copy, never both; Position is the entry's index in
    /// the list.
    /// </summary>
    public class SlideOrganizer
    {
        public int? SlideID { get; set; }
        public uint? newSlideID { get; set; }
        public int Position { get; set; }

        public SlideOrganizer(int? _SlideID, uint? _newSlideID, int _Position)
        {
            SlideID = _SlideID;
            newSlideID = _newSlideID;
            Position = _Position;
        }
    }
}
