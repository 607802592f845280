// Stand-in for the Android platform: OS, Net, Graphics (over SkiaSharp), Media, Database (over
// Microsoft.Data.Sqlite), Text, Util, Runtime, Provider, and the framework's Manifest and Resource ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using SkiaSharp;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ModifyAudioSettings = "android.permission.MODIFY_AUDIO_SETTINGS";
        }
    }

    public static class Resource
    {
        public static class Animation
        {
            public const int FadeIn = 0x010a0000;
            public const int FadeOut = 0x010a0001;
        }

        public static class Id
        {
            public const int Content = 0x01020002;
            public const int Edit = 0x01020003;
            public const int Empty = 0x01020004;
            public const int Text1 = 0x01020014;
        }

        public static class String
        {
            public const int Cancel = 0x01040000;
            public const int Ok = 0x0104000a;
        }

        public static class Drawable
        {
            public const int IcDialogAlert = 0x01080027;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v as string : null;
        public bool GetBoolean(string key, bool fallback) => _values.TryGetValue(key, out var v) && v is bool b ? b : fallback;
        public void PutString(string key, string value) { _values[key] = value; }
        public void PutBoolean(string key, bool value) { _values[key] = value; }
    }

    public enum BuildVersionCodes { M = 23, NMr1 = 25, O = 26, P = 28, Q = 29 }

    public static class Build
    {
        /// <summary>
        /// Derived here by lower-casing the manufacturer; on Android the brand is a separate value
        /// that can differ.
        /// </summary>
        public static string Brand => Device.Manufacturer.ToLowerInvariant();
        public static string Manufacturer => Device.Manufacturer;
        /// <summary>
        /// A fixed string here, unlike Android, which reports the device's model.
        /// </summary>
        public static string Model => "Stand-in";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.SdkInt;
            /// <summary>
            /// Computed from the SDK level: 29 gives "10" and 30 gives "11". Every level below 29,
            /// including 23 and 26, gives "9", while Android reports the real release.
            /// </summary>
            public static string Release => Device.SdkInt >= 29 ? (Device.SdkInt - 19).ToString() : "9";
        }
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.ExternalStorage);
    }

    public interface IBinder { }
    public interface IParcelable { }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string _text;
        Uri(string text) { _text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public string Path => System.Uri.TryCreate(_text, UriKind.Absolute, out var uri) ? System.Uri.UnescapeDataString(uri.AbsolutePath) : _text;
        public override string ToString() => _text;
    }
}

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        public SKBitmap Pixels;
        public string Source;
        public int Turn;

        public Bitmap(SKBitmap pixels) { Pixels = pixels; }
        public int Width => Pixels.Width;
        public int Height => Pixels.Height;

        /// <summary>A copy of a region of source turned by the matrix's rotation (multiples of 90 degrees).</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // Only the matrix's rotation is used, rounded to the nearest quarter turn, and filter
            // is ignored, while Android applies any matrix. For example, -90 degrees gives
            // round(-1) = -1, then (-1 % 4 + 4) % 4 = 3, a 270 degree turn. 45 degrees rounds to
            // no turn at all.
            int turn = (((int)Math.Round((m?.Degrees ?? 0) / 90)) % 4 + 4) % 4;
            var result = new SKBitmap(turn % 2 == 0 ? width : height, turn % 2 == 0 ? height : width);
            using (var canvas = new SKCanvas(result))
            {
                canvas.Translate(result.Width / 2f, result.Height / 2f);
                canvas.RotateDegrees(turn * 90);
                canvas.DrawBitmap(source.Pixels, new SKRect(x, y, x + width, y + height), new SKRect(-width / 2f, -height / 2f, width / 2f, height / 2f));
            }
            return new Bitmap(result) { Source = source.Source, Turn = (source.Turn + turn * 90) % 360 };
        }

        public override string ToString() => $"{Width}x{Height}" + (Source != null ? " " + System.IO.Path.GetFileName(Source) : "") + (Turn != 0 ? $" turned {Turn}" : "");
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string path)
        {
            var pixels = File.Exists(path) ? SKBitmap.Decode(path) : null;
            return pixels == null ? null : new Bitmap(pixels) { Source = path };
        }
    }

    public class Matrix : Java.Lang.Object
    {
        public float Degrees;
        public bool PostRotate(float degrees) { Degrees += degrees; return true; }
    }

    public struct Color
    {
        public Color(int argb) { Argb = argb; }
        public int Argb { get; }
        public static Color Black => new Color(unchecked((int)0xff000000));
        public static Color Transparent => new Color(0);
        public override string ToString() => "#" + Argb.ToString("x8");
    }

    public static class PorterDuff
    {
        public enum Mode { SrcAtop = 9 }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        /// <summary>
        /// Both color-filter methods are empty here, so tinting has no effect, unlike Android.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
        public void ClearColorFilter() { }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; }
    }

    /// <summary>A drawable resource by its name.</summary>
    public class ResourceDrawable : Drawable
    {
        public ResourceDrawable(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }
    [Flags] public enum VolumeNotificationFlags { None = 0 }

    public class AudioManager : Java.Lang.Object
    {
        public int GetStreamVolume(Stream stream)
        {
            lock (Device.Volumes) return Device.Volumes.TryGetValue(stream, out var volume) ? volume : 0;
        }

        public void SetStreamVolume(Stream stream, int index, VolumeNotificationFlags flags)
        {
            // The flags are ignored and the index is stored as given, with no range limit, while
            // Android keeps it within the stream's range.
            lock (Device.Volumes) Device.Volumes[stream] = index;
        }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        bool MoveToNext();
        int Position { get; }
        int Count { get; }
        string GetString(int columnIndex);
        int GetColumnIndex(string columnName);
        void Close();
    }

    public interface IDatabaseErrorHandler { }
}

namespace Android.Database.Sqlite
{
    using Android.Content;
    using Microsoft.Data.Sqlite;

    public abstract class SQLiteOpenHelper : Java.Lang.Object
    {
        readonly string _name;

        /// <summary>
        /// The version is never used, so OnUpgrade is never called here, unlike Android, which
        /// calls it when the stored version is lower.
        /// </summary>
        protected SQLiteOpenHelper(Context context, string name, SQLiteDatabase.ICursorFactory factory, int version) { _name = name; }
        protected SQLiteOpenHelper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }
        protected SQLiteOpenHelper(Context context, string name, SQLiteDatabase.ICursorFactory factory, int version, Android.Database.IDatabaseErrorHandler errorHandler) : this(context, name, factory, version) { }
        protected SQLiteOpenHelper(Context context, string name, int version, SQLiteDatabase.OpenParams openParams) : this(context, name, null, version) { }

        public abstract void OnCreate(SQLiteDatabase db);
        public abstract void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion);

        /// <summary>Opens databases/name in the app's data folder, creating it empty (and calling OnCreate) when missing.</summary>
        public SQLiteDatabase ReadableDatabase
        {
            get
            {
                var path = System.IO.Path.Combine(Device.DataDir, "databases", _name);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                bool created = !File.Exists(path);
                var db = new SQLiteDatabase(path);
                if (created) OnCreate(db);
                return db;
            }
        }
    }

    public class SQLiteDatabase : Java.Lang.Object
    {
        readonly string _path;
        public SQLiteDatabase(string path) { _path = path; }

        public interface ICursorFactory { }
        public class OpenParams : Java.Lang.Object { }

        public Android.Database.ICursor RawQuery(string sql, string[] selectionArgs)
        {
            // Each query opens its own connection and reads every row into memory before
            // returning. Selection arguments are bound in order under the names @p1, @p2 and so
            // on.
            using var connection = new SqliteConnection("Data Source=" + _path + ";Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; selectionArgs != null && i < selectionArgs.Length; i++) command.Parameters.AddWithValue("@p" + (i + 1), selectionArgs[i]);
            using var reader = command.ExecuteReader();
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return new Cursor(columns, rows);
        }

        sealed class Cursor : Java.Lang.Object, Android.Database.ICursor
        {
            readonly List<string> _columns;
            readonly List<object[]> _rows;
            public Cursor(List<string> columns, List<object[]> rows) { _columns = columns; _rows = rows; }
            public int Position { get; private set; } = -1;
            public int Count => _rows.Count;
            public bool MoveToFirst() { Position = Count == 0 ? Count : 0; return Count > 0; }
            public bool MoveToNext() { Position = Math.Min(Position + 1, Count); return Position < Count; }
            public string GetString(int columnIndex) => _rows[Position][columnIndex] is DBNull ? null : _rows[Position][columnIndex]?.ToString();
            public int GetColumnIndex(string columnName) => _columns.IndexOf(columnName);
            public void Close() { }
        }
    }
}

namespace Android.Text
{
    [Flags] public enum SpanTypes { None = 0 }

    public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
    {
        readonly string _text;
        public readonly List<(Java.Lang.Object What, int Start, int End)> Spans = new List<(Java.Lang.Object, int, int)>();
        public SpannableString(string text) { _text = text; }
        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { Spans.Add((what, start, end)); }

        /// <summary>The text with each span's part in square brackets.</summary>
        public override string ToString()
        {
            var text = _text;
            // Unlike Android, where ToString gives the plain text, spans are bracketed. The loop
            // works from the last start back so earlier positions stay valid: "abcde" with a span
            // from 1 to 3 gives "a[bc]de".
            foreach (var span in Spans.OrderByDescending(s => s.Start))
                text = text.Substring(0, span.Start) + "[" + text.Substring(span.Start, span.End - span.Start) + "]" + text.Substring(span.End);
            return text;
        }
    }
}

namespace Android.Text.Style
{
    public class TextAppearanceSpan : Java.Lang.Object
    {
        public TextAppearanceSpan(Android.Content.Context context, int appearance) { }
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod { }
}

namespace Android.Util
{
    public interface IAttributeSet { }

    public class SparseBooleanArray : Java.Lang.Object
    {
        readonly SortedDictionary<int, bool> _values = new SortedDictionary<int, bool>();
        public bool Get(int key) => Get(key, false);
        public bool Get(int key, bool fallback) => _values.TryGetValue(key, out var v) ? v : fallback;
        public void Put(int key, bool value) { _values[key] = value; }
        public void Delete(int key) { _values.Remove(key); }
        public void Clear() { _values.Clear(); }
        public int Size() => _values.Count;
        public int KeyAt(int index) => _values.Keys.ElementAt(index);
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Provider
{
    public enum MediaType { None, Image, Video }
}

namespace Android.Renderscripts
{
    /// <summary>Only the namespace is imported (LogUtil); a type makes it exist.</summary>
    public sealed class RenderScript : Java.Lang.Object { }
}
