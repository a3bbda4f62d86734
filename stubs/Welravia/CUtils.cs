// STAND-IN for the maker's web library (Welravia.Web.Utils), which can't be had here: only the
// members that the site's pages call, written from those callers.
using System;
using System.Collections;
using System.IO;
using System.Linq.Expressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Welravia.Web.Utils
{
    public static class CUtils
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>The value posted for a control, or null when the request holds none.</summary>
        public static string GetFormValueForControl(Control control)
        {
            return HttpContext.Current.Request.Form[control.UniqueID];
        }

        /// <summary>Text to put inside a single-quoted JavaScript string.</summary>
        public static string JSEncodeV2(string text)
        {
            return HttpUtility.JavaScriptStringEncode(text);
        }

        /// <summary>Resolves the application's root (~/) in a markup template.</summary>
        public static string ReplaceApplicationTokens(string template)
        {
            return template.Replace("~/", VirtualPathUtility.ToAbsolute("~/"));
        }

        public static string HtmlEncode(this string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        /// <summary>Binds the items to the list, with an empty choice first when asked, and selects the value if it is still there.</summary>
        public static void BindDropdownList(DropDownList list, IEnumerable items, string textField, string valueField, string selectedValue,
            bool addEmptyItem, string emptyText, string emptyValue)
        {
            list.Items.Clear();
            list.DataTextField = textField;
            list.DataValueField = valueField;
            list.DataSource = items;
            list.DataBind();
            if (addEmptyItem)
            {
                list.Items.Insert(0, new ListItem(emptyText, emptyValue));
            }
            list.ClearSelection();
            var selected = list.Items.FindByValue(selectedValue ?? "");
            if (selected != null)
            {
                selected.Selected = true;
            }
        }

        /// <summary>The name of the property that the expression reads (o => o.Name, or o => (Int32)o.ID).</summary>
        public static string GetPropertyName<T>(Expression<Func<T, object>> property)
        {
            var body = property.Body;
            while (body is UnaryExpression)
            {
                body = ((UnaryExpression)body).Operand;
            }
            return ((MemberExpression)body).Member.Name;
        }
    }
}
