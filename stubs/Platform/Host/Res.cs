// Stand-in for Android's resource system: reads the app's resources (the ones the build copies
// beside the app, as an APK carries them) at run time: ids, strings, layouts, menus, preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Content;
using Android.Views;

namespace Host
{
    public static class Res
    {
        public static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace App = "http://schemas.android.com/apk/res-auto";

        static readonly Dictionary<(string Kind, string Name), int> Ids = new Dictionary<(string, string), int>();
        static readonly Dictionary<int, (string Kind, string Name)> Names = new Dictionary<int, (string, string)>();
        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        static readonly Dictionary<string, string> Colors = new Dictionary<string, string>();
        static readonly Dictionary<string, string> FrameworkStrings = new Dictionary<string, string> { ["Ok"] = "OK", ["Cancel"] = "Cancel", ["Yes"] = "Yes", ["No"] = "No" };

        public static void Load()
        {
            Ids.Clear(); Names.Clear(); Strings.Clear(); Colors.Clear();
            var resource = Device.App.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Id") != null);
            Add(resource, "");
            Add(typeof(Android.Resource), "android:");
            // Only the unqualified values folder is read, and Xml always loads from the bare kind
            // folder. Qualified folders such as values-de or layout-land are never chosen, unlike
            // Android, which picks them by configuration.
            foreach (var file in Directory.GetFiles(Path.Combine(Device.ResDir, "values"), "*.xml"))
            {
                foreach (var item in XElement.Load(file).Elements("string"))
                    Strings[(string)item.Attribute("name")] = Unescape(item.Value);
                foreach (var item in XElement.Load(file).Elements("color"))
                    Colors[(string)item.Attribute("name")] = item.Value.Trim();
            }
        }

        static void Add(Type holder, string prefix)
        {
            foreach (var kind in holder.GetNestedTypes())
            {
                foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                {
                    var key = (prefix + kind.Name.ToLowerInvariant(), prefix == "" ? field.Name : field.Name.ToLowerInvariant());
                    var value = (int)field.GetRawConstantValue();
                    Ids[key] = value;
                    Names.TryAdd(value, key);
                }
            }
        }

        static string Unescape(string text)
        {
            text = text.Trim();
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            return Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
        }

        /// <summary>The id of a reference such as @+id/name, @string/name or @android:id/text1; 0 when none.</summary>
        public static int Id(string reference)
        {
            var match = Regex.Match(reference ?? "", @"^@\+?(android:)?(\w+)/(.+)$");
            if (!match.Success) return 0;
            var android = match.Groups[1].Success;
            var name = match.Groups[3].Value;
            return Ids.TryGetValue(((android ? "android:" : "") + Kind(match.Groups[2].Value, android), android ? name.Replace("_", "").ToLowerInvariant() : name), out var id) ? id : 0;
        }

        static string Kind(string kind, bool android) => android && kind == "anim" ? "animation" : kind;

        public static int Id(string kind, string name) => Ids.TryGetValue((kind, name), out var id) ? id : 0;

        public static string Name(int id) => Names.TryGetValue(id, out var name) ? name.Name : id.ToString();

        public static string KindOf(int id) => Names.TryGetValue(id, out var name) ? name.Kind : null;

        public static string GetString(int id)
        {
            if (!Names.TryGetValue(id, out var name)) throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            if (name.Kind == "android:string")
            {
                var field = typeof(Android.Resource.String).GetFields().First(f => (int)f.GetRawConstantValue() == id);
                return FrameworkStrings[field.Name];
            }
            // A known id of another kind, or a framework string other than these four, throws
            // KeyNotFoundException here. Android throws Resources.NotFoundException.
            return Strings[name.Name];
        }

        /// <summary>A colour resource as ARGB (#RGB, #ARGB, #RRGGBB or #AARRGGBB).</summary>
        public static int GetColor(int id)
        {
            // A reference to another colour is not followed and fails to parse. An unknown id
            // throws KeyNotFoundException, where Android resolves references and throws
            // Resources.NotFoundException.
            var hex = Colors[Name(id)].TrimStart('#');
            if (hex.Length <= 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            return unchecked((int)Convert.ToUInt32(hex.Length == 6 ? "ff" + hex : hex, 16));
        }

        /// <summary>An attribute's text: a @string reference resolved, or the literal text.</summary>
        public static string Text(string value)
        {
            if (value == null) return null;
            return value.StartsWith("@") && value.Contains("string/") ? GetString(Id(value)) : value;
        }

        public static XElement Xml(string kind, int id) => XElement.Load(Path.Combine(Device.ResDir, kind, Name(id) + ".xml"));

        // ---- layouts ----

        public static View Inflate(Context context, int layout, ViewGroup parent)
        {
            return Build(context, Xml("layout", layout), parent);
        }

        static View Build(Context context, XElement element, ViewGroup parent)
        {
            var type = ViewType(element.Name.LocalName);
            var view = (View)(type.GetConstructor(new[] { typeof(Context) }) != null
                ? Activator.CreateInstance(type, context)
                : Activator.CreateInstance(type, context, null));
            var id = Id((string)element.Attribute(A + "id"));
            view.Id = id == 0 ? -1 : id;
            // Every view gets match_parent width and wrap_content height. layout_width and
            // layout_height are not read, as Android's inflater would read them.
            view.LayoutParameters = parent is Android.Widget.RelativeLayout ? new Android.Widget.RelativeLayout.LayoutParams(-1, -2)
                : parent is Android.Widget.LinearLayout ? new Android.Widget.LinearLayout.LayoutParams(-1, -2)
                : new ViewGroup.LayoutParams(-1, -2);
            switch ((string)element.Attribute(A + "visibility"))
            {
                case "gone": view.Visibility = ViewStates.Gone; break;
                case "invisible": view.Visibility = ViewStates.Invisible; break;
            }
            if ((string)element.Attribute(A + "enabled") == "false") view.Enabled = false;
            if (view is Android.Widget.TextView text) text.Text = Text((string)element.Attribute(A + "text")) ?? text.Text;
            if (view is Android.Widget.CompoundButton button) button.Checked = (string)element.Attribute(A + "checked") == "true";
            if (view is Android.Widget.ImageView image && element.Attribute(A + "src") != null) image.ImageName = ((string)element.Attribute(A + "src")).Split('/').Last();
            if (view is Android.Support.Design.Widget.NavigationView navigation && element.Attribute(App + "menu") != null)
                new MenuInflater(context).Inflate(Id((string)element.Attribute(App + "menu")), navigation.Menu);
            if (view is ViewGroup group)
            {
                foreach (var child in element.Elements()) group.AddView(Build(context, child, group));
            }
            return view;
        }

        static Type ViewType(string name)
        {
            var stubs = typeof(Res).Assembly;
            Type type = null;
            if (!name.Contains('.'))
                type = stubs.GetType("Android.Widget." + name) ?? stubs.GetType("Android.Views." + name);
            else
            {
                type = Device.App.GetType(name) ?? stubs.GetType(name);
                if (type == null)
                {
                    var parts = name.Split('.');
                    var dotnet = string.Join(".", parts.Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
                    type = stubs.GetType(dotnet);
                }
            }
            return type ?? throw new Android.Views.InflateException("Binary XML file: Error inflating class " + name);
        }
    }
}
