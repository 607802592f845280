/*
 * Reads saved favourites from an existing SQLite database named FavouritesDB, turns each row into
 * a Bookmark and passes them to BookmarksProvider for storage. The helper is reached through a
 * lazily built shared Instance and never creates or upgrades the schema. The static
 * GetImportDataAsync does the work, and the instance overload only hands it the shared Instance's
 * readable database. Errors are logged and become an empty result.
 */
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using com.Drabelix.ZoomFI.App.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace com.Drabelix.ZoomFI.App
{
    public class LegacyDbImporter : SQLiteOpenHelper
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, on first access, even when
        /// threads race.
        /// </summary>
        static Lazy<LegacyDbImporter> _instanceHolder = new Lazy<LegacyDbImporter>(() => new LegacyDbImporter());

        public static LegacyDbImporter Instance => _instanceHolder.Value;

        public LegacyDbImporter() : base(Android.App.Application.Context, "FavouritesDB", null, 1)
        {
            // keep this empty
        }

        public LegacyDbImporter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            // keep this empty
        }

        public LegacyDbImporter(Context context, string name, SQLiteDatabase.ICursorFactory factory, int version) : base(context, name, factory, version)
        {
            // keep this empty
        }

        public LegacyDbImporter(Context context, string name, SQLiteDatabase.ICursorFactory factory, int version, IDatabaseErrorHandler errorHandler) : base(context, name, factory, version, errorHandler)
        {
            // keep this empty
        }

        public LegacyDbImporter(Context context, string name, int version, SQLiteDatabase.OpenParams openParams) : base(context, name, version, openParams)
        {
            // keep this empty
        }

        public override void OnCreate(SQLiteDatabase db)
        {
            // no need to implement create
        }

        public override void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion)
        {
            // no need to implement upgrade
        }

        public async Task<IEnumerable<Bookmark>> GetImportDataAsync()
        {
            LogUtil.Log($"{nameof(LegacyDbImporter)}.ImportData");

            // Uses the shared Instance, not this object, so an instance built with other
            // constructor arguments still reads the database opened by Instance.
            return await GetImportDataAsync(Instance.ReadableDatabase);
        }

        public static async Task<IEnumerable<Bookmark>> GetImportDataAsync(SQLiteDatabase db)
        {
            ICursor cursor = null;
            try
            {
                var favourites = new List<Bookmark>();

                cursor = db.RawQuery("SELECT * FROM Favourites", null);
                cursor.MoveToFirst();
                while (cursor.Position < cursor.Count)
                {
                    // Keys reuse the column-name constants, so Bookmark.FromLegacy sees the three
                    // legacy values under their column names; rows it returns null for are
                    // skipped.
                    var json = new JObject
                    {
                        {ImageMetadata.IMAGE_METADATA_JSON, cursor.GetString(cursor.GetColumnIndex(ImageMetadata.IMAGE_METADATA_JSON))},
                        {ImageMetadata.MEDIA_URL, cursor.GetString(cursor.GetColumnIndex(ImageMetadata.MEDIA_URL))},
                        {ImageMetadata.THUMBNAIL_MEDIA_URL, cursor.GetString(cursor.GetColumnIndex(ImageMetadata.THUMBNAIL_MEDIA_URL))}
                    };

                    LogUtil.Log($"{nameof(LegacyDbImporter)}.{nameof(GetImportDataAsync)}(), Json:{json}");

                    var bookmark = Bookmark.FromLegacy(json);
                    if (bookmark != null)
                    {
                        favourites.Add(bookmark);
                    }

                    cursor.MoveToNext();
                }
                cursor.Close();

                if (favourites.Any())
                {
                    // Only a non-empty batch reaches the provider, and the bookmarks it returns,
                    // not the parsed list, become the result.
                    return await BookmarksProvider.Instance.AddBookmarksAsync(favourites);
                }

                return Enumerable.Empty<Bookmark>();
            }
            catch (Exception e)
            {
                // A failure at any row or in the provider call drops everything collected so far,
                // closes the cursor if it was opened and yields an empty sequence.
                LogUtil.Log(e.Message + "\r\n" + e.StackTrace);
                cursor?.Close();

                return Enumerable.Empty<Bookmark>();
            }
        }
    }
}
