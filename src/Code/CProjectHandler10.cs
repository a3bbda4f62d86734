/// <summary>
/// The project's settings for the presentation pages
/// </summary>
public class CProjectHandler10
{
    /// <summary>
    /// The folder of the presentation files and slide thumbnails
    /// </summary>
    public string PRESENTATION_FILE_PATH_BASE
    {
        get { return string.Format("{0}{1}\\", CAppManager.ProjectFilePathBase, "slides"); }
    }
}
