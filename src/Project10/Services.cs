/*
 * Reads and writes the site's rows in a SQLite database through one generic base that each table's
 * client extends with its table name and key column. A read builds a SELECT from the conditions
 * whose value is not 0, a sort text and an optional page, and fills a new entity per row with
 * CEBase.Fill. A save lists the table's columns, takes the entity's values for them, runs INSERT
 * OR REPLACE and reads the written row back into the same entity. Every call opens its own
 * connection, and opening runs the schema file on an empty database.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using System.Web.Hosting;
using Mono.Data.Sqlite;
using Project10.Business.Entities;
using Project10.Business.Entities.Generated;
using Project10.Service.Client.Generated;

namespace Project10.Service.Client.Generated
{
    /// <summary>
    /// Base of the service clients: a singleton over one table of the site's SQLite database
    /// (DatabaseFile in the settings; DatabaseSchema is applied when the database is new).
    /// </summary>
    public abstract class CSCBase<TService, TItem, TList>
        where TService : new()
        where TItem : CEBase, new()
        where TList : List<TItem>, new()
    {
        /// <summary>
        /// Each closed generic type has its own static field, so every client subclass, which
        /// passes itself as TService, gets one instance that Instance returns on every call.
        /// </summary>
        private static readonly TService s_instance = new TService();

        private readonly string m_table;
        /// <summary>
        /// Null for SlideText10 and PresentationCategory10, whose rows SaveItem always writes with
        /// every column.
        /// </summary>
        private readonly string m_key;

        /// <param name="table">The table of the rows</param>
        /// <param name="key">The generated key column, or null where the row is keyed by its values</param>
        protected CSCBase(string table, string key)
        {
            this.m_table = table;
            this.m_key = key;
        }

        public static TService Instance()
        {
            return s_instance;
        }

        public TItem GetByPrimaryKey(int id)
        {
            // The key column is also the sort column, no LIMIT is added since the size is 0, and
            // an id with no row gives null through FirstOrDefault.
            return this.Query(this.m_key + " = @p0", this.m_key, true, 0, 0, id).FirstOrDefault();
        }

        /// <summary>
        /// The rows that match each condition whose value is not 0 (conditions name their value @value),
        /// sorted by the column, a page of them when a size is given
        /// </summary>
        protected TList GetByConditions(string sortColumn, bool ascending, int start, int size, params KeyValuePair<string, int>[] conditions)
        {
            // A value of 0 means no filter, so a caller cannot match an id of 0; with every value
            // 0 there is no WHERE and the whole table is returned.
            var used = conditions.Where(c => c.Value != 0).ToList();
            // Placeholders are renumbered among the kept conditions so they line up with the @p
            // parameters that Command binds in the same order; if only the second of two
            // conditions is kept, its @value becomes @p0.
            var where = string.Join(" AND ", used.Select((c, i) => c.Key.Replace("@value", "@p" + i)));
            return this.Query(where, sortColumn, ascending, start, size, used.Select(c => (object)c.Value).ToArray());
        }

        protected static KeyValuePair<string, int> Condition(string condition, int value)
        {
            return new KeyValuePair<string, int>(condition, value);
        }

        private TList Query(string where, string sortColumn, bool ascending, int start, int size, params object[] values)
        {
            // Table, condition text and sort text go into the SQL as they are; only values are
            // parameters. For example, the slides of presentation 5 give SELECT * FROM Slide10
            // WHERE PresentationID = @p0 ORDER BY SlideID ASC, CAST(Name AS INTEGER) ASC.
            var sql = "SELECT * FROM " + this.m_table + (where == "" ? "" : " WHERE " + where)
                + " ORDER BY " + sortColumn + (ascending ? " ASC" : " DESC") + (size > 0 ? " LIMIT @size OFFSET @start" : "");
            var list = new TList();
            using (var connection = Open(WebConfigurationManager.AppSettings))
            using (var command = Command(connection, sql, values))
            {
                // Both values are bound on every query but only read when size is above 0; start
                // is a row offset, so start 20 with size 10 gives the 21st to 30th rows.
                command.Parameters.AddWithValue("@size", size);
                command.Parameters.AddWithValue("@start", start);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var item = new TItem();
                        item.Fill(reader);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Insert the row when its key is 0 (it takes the new key), else insert or replace it under its key
        /// </summary>
        protected TItem SaveItem(NameValueCollection settings, TItem item)
        {
            using (var connection = Open(settings))
            {
                var columns = new List<string>();
                using (var command = Command(connection, "PRAGMA table_info(" + this.m_table + ")"))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader.GetString(1));
                    }
                }
                var values = item.GetColumnValues(columns);
                // A key of 0 marks a new row: the key column is left out of the insert so the
                // database gives the row one. The key property must be an int and a column of the
                // table, or the cast or the lookup throws.
                if (this.m_key != null && (int)values[this.m_key] == 0)
                {
                    values.Remove(this.m_key);
                }
                // INSERT OR REPLACE turns a save that conflicts with an existing row into a
                // replacement of it; the SELECT then reads back the row just written by its rowid.
                var sql = string.Format("INSERT OR REPLACE INTO {0} ({1}) VALUES ({2}); SELECT * FROM {0} WHERE rowid = last_insert_rowid()",
                    this.m_table, string.Join(", ", values.Keys), string.Join(", ", values.Keys.Select((c, i) => "@p" + i)));
                using (var command = Command(connection, sql, values.Values.ToArray()))
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    // Fill copies the stored row, with the key the database holds for it, into the
                    // same item that is returned, so callers see its key change in place; NULL
                    // columns leave their properties as they were.
                    item.Fill(reader);
                }
            }
            return item;
        }

        /// <summary>
        /// Run statements that name their values @p0, @p1, ...
        /// </summary>
        protected static void Execute(NameValueCollection settings, string sql, params object[] values)
        {
            // The whole text runs as one command; the delete methods pass several
            // semicolon-separated statements that all use @p0.
            using (var connection = Open(settings))
            using (var command = Command(connection, sql, values))
            {
                command.ExecuteNonQuery();
            }
        }

        private static SqliteConnection Open(NameValueCollection settings)
        {
            // DatabaseFile is a virtual path mapped to the disk; each call opens a new connection,
            // and the caller disposes it.
            var connection = new SqliteConnection("Data Source=" + HostingEnvironment.MapPath(settings["DatabaseFile"]));
            connection.Open();
            using (var tables = Command(connection, "SELECT count(*) FROM sqlite_master"))
            {
                // An empty sqlite_master means the database has no tables yet, so the schema file
                // is run; later opens find its tables and skip it.
                if (Convert.ToInt32(tables.ExecuteScalar()) == 0)
                {
                    using (var command = Command(connection, File.ReadAllText(HostingEnvironment.MapPath(settings["DatabaseSchema"]))))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // Parameters are named @p0, @p1, ... in array order, which is what the conditions
                // and the insert are written against; null is bound as DBNull so it is stored as
                // SQL NULL.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }
    }
}

namespace Project10.Service.Client
{
    public class CSCPresentation10 : CSCBase<CSCPresentation10, CEPresentation10, CEPresentation10s>
    {
        public CSCPresentation10() : base("Presentation10", "PresentationID") { }

        /// <summary>
        /// The presentations whose slides the user presentation uses
        /// </summary>
        public CEPresentation10s GetByForeignKey(int userPresentationID)
        {
            // A userPresentationID of 0 drops the condition, so every presentation is returned.
            return this.GetByConditions("PresentationID", true, 0, 0, Condition(
                "PresentationID IN (SELECT Slide10.PresentationID FROM Slide10 JOIN SlideUserPresentation10 ON SlideUserPresentation10.SlideID = Slide10.SlideID WHERE SlideUserPresentation10.UserPresentationID = @value)",
                userPresentationID));
        }

        public CEPresentation10 Save(NameValueCollection settings, CEPresentation10 item, string note)
        {
            return this.Save(settings, item, note, false);
        }

        /// <summary>
        /// Save the presentation; with saveSlides also its PresentationSlides as its slides (each takes its SlideID),
        /// and with IsConfigureFirstSlideSave the first of them as its FirstSlide
        /// </summary>
        public CEPresentation10 Save(NameValueCollection settings, CEPresentation10 item, string note, bool saveSlides)
        {
            // The presentation is saved first so a new one has its PresentationID before the
            // slides copy it.
            this.SaveItem(settings, item);
            if (saveSlides && item.PresentationSlides != null)
            {
                foreach (var slide in item.PresentationSlides)
                {
                    slide.PresentationID = item.PresentationID;
                    CSCSlide10.Instance().Save(settings, slide, note);
                }
                // FirstSlide can only be set once the slides hold their SlideIDs, so the
                // presentation is saved a second time; without saveSlides the flag has no effect.
                if (item.IsConfigureFirstSlideSave && item.PresentationSlides.Count > 0)
                {
                    item.FirstSlide = item.PresentationSlides[0].SlideID;
                    this.SaveItem(settings, item);
                }
            }
            return item;
        }

        /// <summary>
        /// Delete the presentation with its slides, their texts and its categories
        /// </summary>
        public void Delete(NameValueCollection settings, CEPresentation10 item)
        {
            // Slide texts go first because their subquery finds them through the Slide10 rows,
            // which the next statement removes.
            Execute(settings, "DELETE FROM SlideText10 WHERE SlideID IN (SELECT SlideID FROM Slide10 WHERE PresentationID = @p0); "
                + "DELETE FROM Slide10 WHERE PresentationID = @p0; DELETE FROM PresentationCategory10 WHERE PresentationID = @p0; "
                + "DELETE FROM Presentation10 WHERE PresentationID = @p0", item.PresentationID);
        }
    }

    public class CSCSlide10 : CSCBase<CSCSlide10, CESlide10, CESlide10s>
    {
        public CSCSlide10() : base("Slide10", "SlideID") { }

        public CESlide10s GetByForeignKey(int presentationID, int userPresentationID)
        {
            return this.GetByForeignKey(presentationID, userPresentationID, "SlideID", true);
        }

        /// <summary>
        /// The slides of the presentation and of the user presentation's slide links, sorted by the column
        /// (a slide's keywords are its Tags) and then by the order of their ids in the presentation file
        /// </summary>
        public CESlide10s GetByForeignKey(int presentationID, int userPresentationID, enColSlide10 sortColumn, bool ascending)
        {
            // Keywords, the enum's only value, sorts on the Tags column.
            return this.GetByForeignKey(presentationID, userPresentationID, "Tags", ascending);
        }

        private CESlide10s GetByForeignKey(int presentationID, int userPresentationID, string sortColumn, bool ascending)
        {
            // The direction is part of the sort text, and the true passed on appends ASC to the
            // tie-break: Tags descending gives ORDER BY Tags DESC, CAST(Name AS INTEGER) ASC, and
            // the cast puts slide 10 after slide 9. Both ids, when not 0, must match.
            return this.GetByConditions(sortColumn + (ascending ? " ASC" : " DESC") + ", CAST(Name AS INTEGER)", true, 0, 0,
                Condition("PresentationID = @value", presentationID),
                Condition("SlideID IN (SELECT SlideID FROM SlideUserPresentation10 WHERE UserPresentationID = @value)", userPresentationID));
        }

        public CESlide10 Save(NameValueCollection settings, CESlide10 item, string note)
        {
            return this.SaveItem(settings, item);
        }

        /// <summary>
        /// Delete each slide with its text
        /// </summary>
        public void Delete(NameValueCollection settings, CESlide10s items)
        {
            foreach (var item in items)
            {
                // Each slide takes its own connection, deleting its text before the slide row.
                Execute(settings, "DELETE FROM SlideText10 WHERE SlideID = @p0; DELETE FROM Slide10 WHERE SlideID = @p0", item.SlideID);
            }
        }
    }

    public class CSCSlideText10 : CSCBase<CSCSlideText10, CESlideText10, CESlideText10s>
    {
        /// <summary>
        /// With no key, SaveItem never leaves a column out, so each save inserts the row or
        /// replaces one that conflicts with it.
        /// </summary>
        public CSCSlideText10() : base("SlideText10", null) { }

        public CESlideText10s GetByForeignKey(int slideID)
        {
            return this.GetByConditions("SlideID", true, 0, 0, Condition("SlideID = @value", slideID));
        }

        public CESlideText10 Save(NameValueCollection settings, CESlideText10 item, string note)
        {
            return this.SaveItem(settings, item);
        }
    }

    public class CSCPresenterCategory10 : CSCBase<CSCPresenterCategory10, CEPresenterCategory10, CEPresenterCategory10s>
    {
        public CSCPresenterCategory10() : base("PresenterCategory10", "CategoryID") { }

        public CEPresenterCategory10s GetByForeignKey(enColPresenterCategory10 sortColumn, bool ascending)
        {
            return this.GetByForeignKey(sortColumn, ascending, 0, 0);
        }

        public CEPresenterCategory10s GetByForeignKey(enColPresenterCategory10 sortColumn, bool ascending, int start, int size)
        {
            // With no conditions the whole table is read; the enum value's name is the column, so
            // Active sorts on Active, and size 0 returns every row.
            return this.GetByConditions(sortColumn.ToString(), ascending, start, size);
        }
    }

    public class CSCPresentationCategory10 : CSCBase<CSCPresentationCategory10, CEPresentationCategory10, CEPresentationCategory10s>
    {
        public CSCPresentationCategory10() : base("PresentationCategory10", null) { }

        public CEPresentationCategory10 Save(NameValueCollection settings, CEPresentationCategory10 item, string note)
        {
            return this.SaveItem(settings, item);
        }
    }

    public class CSCUserPresentation10 : CSCBase<CSCUserPresentation10, CEUserPresentation10, CEUserPresentation10s>
    {
        public CSCUserPresentation10() : base("UserPresentation10", "UserPresentationID") { }
    }

    public class CSCSlideUserPresentation10 : CSCBase<CSCSlideUserPresentation10, CESlideUserPresentation10, CESlideUserPresentation10s>
    {
        public CSCSlideUserPresentation10() : base("SlideUserPresentation10", "SlideUserPresentationID") { }

        public CESlideUserPresentation10s GetByForeignKey(int slideID, int userPresentationID)
        {
            // A presentationID of 0 drops the third condition; links come sorted by SortOrder
            // ascending.
            return this.GetByForeignKey(slideID, userPresentationID, 0, enColSlideUserPresentation10.SortOrder, true, 0, 0);
        }

        /// <summary>
        /// The slide links of the slide, of the user presentation and of the presentation's slides
        /// </summary>
        public CESlideUserPresentation10s GetByForeignKey(int slideID, int userPresentationID, int presentationID,
            enColSlideUserPresentation10 sortColumn, bool ascending, int start, int size)
        {
            // Each id that is not 0 adds its condition, all joined with AND; with every id 0 every
            // link is returned.
            return this.GetByConditions(sortColumn.ToString(), ascending, start, size,
                Condition("SlideID = @value", slideID),
                Condition("UserPresentationID = @value", userPresentationID),
                Condition("SlideID IN (SELECT SlideID FROM Slide10 WHERE PresentationID = @value)", presentationID));
        }
    }
}
