// STAND-IN for the maker's library (Welravia.Library.Utils), which can't be had here: only the
// members that the site's pages call, written from those callers.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Welravia.Library.Utils
{
    public static class CLibraryUtils
    {
        public static string ForceString(object value)
        {
            return ForceString(value, "");
        }

        public static string ForceString(object value, string defaultValue)
        {
            return value == null ? defaultValue : value.ToString();
        }

        public static int ForceInt(object value, int defaultValue)
        {
            int result;
            return int.TryParse(ForceString(value), out result) ? result : defaultValue;
        }

        /// <summary>The item as XML text.</summary>
        public static string Serialize<T>(T item)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, item);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string text)
        {
            using (var reader = new StringReader(text))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
