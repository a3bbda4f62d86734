/*
 * Defines the row classes of the presentation tables and their list types. A reflection-based base
 * moves values between database rows and properties of the same name: Fill copies a read row in,
 * and GetColumnValues gives the values to write for a set of column names. Properties with no
 * column of the same name, such as the slide lists on a presentation, are neither filled nor
 * written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Project10.Business.Entities.Generated;

namespace Project10.Business.Entities.Generated
{
    /// <summary>
    /// Base of the row classes: maps the columns of a row to the properties of the same names.
    /// </summary>
    [Serializable]
    public abstract class CEBase
    {
        /// <summary>
        /// Copy the row's columns into the properties of the same names
        /// </summary>
        public void Fill(IDataRecord record)
        {
            for (int i = 0; i < record.FieldCount; i++)
            {
                // Matching is by exact column name against public instance properties; a column
                // with no such property is skipped.
                var property = this.GetType().GetProperty(record.GetName(i));
                // A NULL column is skipped, so the property keeps its current value rather than
                // being reset, which matters when an already filled item is filled again.
                if (property != null && !record.IsDBNull(i))
                {
                    // Convert.ChangeType cannot target Nullable<T>, so for an int? such as Version
                    // the conversion is to int; a 64-bit integer such as 12L becomes the int 12,
                    // and a value outside the Int32 range throws.
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(this, Convert.ChangeType(record.GetValue(i), type), null);
                }
            }
        }

        /// <summary>
        /// The values of the properties named like the given columns (columns with no property are left out)
        /// </summary>
        public Dictionary<string, object> GetColumnValues(IEnumerable<string> columns)
        {
            var values = new Dictionary<string, object>();
            foreach (var column in columns)
            {
                // Only public instance properties whose names match exactly are included; entries
                // follow the order of the columns given, and a column listed twice makes Add
                // throw.
                var property = this.GetType().GetProperty(column);
                if (property != null)
                {
                    values.Add(column, property.GetValue(this, null));
                }
            }
            return values;
        }
    }
}

namespace Project10.Business.Entities
{
    [Serializable]
    public class CEPresentation10 : CEBase
    {
        public int PresentationID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Tags { get; set; }
        public string PresentationFile { get; set; }
        public int FirstSlide { get; set; }

        // Not stored with the row
        public CESlide10s PresentationSlides { get; set; }
        public CESlideText10s PresentationSlideTexts { get; set; }
        public CEPresentationCategory10s PresentationCategories { get; set; }
        public bool IsConfigureFirstSlideSave { get; set; }

        /// <summary>
        /// Only the category list is created here; PresentationSlides and PresentationSlideTexts
        /// stay null until set, and the presentation save skips the slides when that list is null.
        /// </summary>
        public CEPresentation10()
        {
            this.PresentationCategories = new CEPresentationCategory10s();
        }
    }

    [Serializable]
    public class CESlide10 : CEBase
    {
        public int SlideID { get; set; }
        public int PresentationID { get; set; }
        /// <summary>The slide's id inside the presentation file</summary>
        public string Name { get; set; }
        public int UsedCount { get; set; }
        public int Upvotes { get; set; }
        public int Downvotes { get; set; }
        public string Tags { get; set; }

        // Not stored with the row
        public string TempThumbnailFilePath { get; set; }
    }

    [Serializable]
    public class CESlideText10 : CEBase
    {
        public int SlideID { get; set; }
        public string Text { get; set; }
        public string Keywords { get; set; }
    }

    [Serializable]
    public class CEPresenterCategory10 : CEBase
    {
        public int CategoryID { get; set; }
        public string Name { get; set; }
    }

    [Serializable]
    public class CEPresentationCategory10 : CEBase
    {
        public int PresentationID { get; set; }
        public int CategoryID { get; set; }
    }

    [Serializable]
    public class CEUserPresentation10 : CEBase
    {
        public string Name { get; set; }
    }

    [Serializable]
    public class CESlideUserPresentation10 : CEBase
    {
        public int SlideUserPresentationID { get; set; }
        public int SlideID { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Nullable so a NULL Version column leaves it null; Fill converts a stored value through
        /// its underlying int.
        /// </summary>
        public int? Version { get; set; }
        /// <summary>The id inside the presentation file of the slide to take, when set</summary>
        public string OldID { get; set; }
    }

    [Serializable] public class CEPresentation10s : List<CEPresentation10> { }
    [Serializable] public class CESlide10s : List<CESlide10> { }
    [Serializable] public class CESlideText10s : List<CESlideText10> { }
    [Serializable] public class CEPresenterCategory10s : List<CEPresenterCategory10> { }
    [Serializable] public class CEPresentationCategory10s : List<CEPresentationCategory10> { }
    [Serializable] public class CEUserPresentation10s : List<CEUserPresentation10> { }
    [Serializable] public class CESlideUserPresentation10s : List<CESlideUserPresentation10> { }

    /// <summary>Sort columns</summary>
    public enum enColSlide10 { Keywords }
    public enum enColPresenterCategory10 { Active, PresentationType10ID }
    public enum enColSlideUserPresentation10 { SortOrder }
}
