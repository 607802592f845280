// Stand-in for what an Android device keeps across app restarts: the app's manifest, installed
// packages, granted permissions and the default shared preferences, all under the storage root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Host
{
    public static class Manifest
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static XElement _root;

        static XElement Root => _root ??= XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AndroidManifest.xml"));
        public static string Package => (string)Root.Attribute("package");
        public static string VersionName => (string)Root.Attribute(A + "versionName");
        public static int VersionCode => (int)Root.Attribute(A + "versionCode");
        public static IEnumerable<string> ProviderAuthorities => Root.Descendants("provider").Select(p => (string)p.Attribute(A + "authorities"));
    }

    public static class Packages
    {
        static string InstalledFile => Path.Combine(Device.DataDir, "packages.txt");
        static string GrantedFile => Path.Combine(Device.DataDir, "permissions.txt");

        static List<string> Read(string file) => File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();

        public static bool IsInstalled(string package) => package == Manifest.Package || Read(InstalledFile).Contains(package);

        public static void Install(string package)
        {
            if (!IsInstalled(package)) File.AppendAllLines(InstalledFile, new[] { package });
        }

        public static bool IsGranted(string permission) => Read(GrantedFile).Contains(permission);

        public static void Grant(string permission)
        {
            if (!IsGranted(permission)) File.AppendAllLines(GrantedFile, new[] { permission });
        }
    }

    /// <summary>The default shared preferences, kept as JSON in the app's data folder.</summary>
    public static class Prefs
    {
        static Dictionary<string, object> _values;
        static readonly object Gate = new object();
        static string FilePath => Path.Combine(Device.DataDir, "shared_prefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                {
                    foreach (var property in JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement.EnumerateObject())
                    {
                        var v = property.Value;
                        _values[property.Name] = v.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => v.GetInt32(),
                            _ => (object)v.GetString()
                        };
                    }
                }
                return _values;
            }
        }

        public static void Reload()
        {
            lock (Gate) _values = null;
        }

        public static bool Contains(string key)
        {
            lock (Gate) return Values.ContainsKey(key);
        }

        public static T Get<T>(string key, T fallback)
        {
            lock (Gate) return Values.TryGetValue(key, out var value) && value is T t ? t : fallback;
        }

        public static void Set(string key, object value)
        {
            lock (Gate)
            {
                Values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
            }
        }
    }
}
