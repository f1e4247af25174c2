using System;
using System.Collections.Generic;
using System.IO;

namespace DesignGrabberDocker
{
    // String values kept as JSON in a small file under the user's application-data folder, so they
    // outlive the window and CorelDRAW. Every Get reads the file afresh.
    internal static class Settings
    {
        static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            typeof(Settings).Namespace, "settings.json");

        static Dictionary<string, object> Read()
        {
            try { return Json.Obj(Json.Parse(File.ReadAllText(SettingsFile))); }
            catch (Exception) { return new Dictionary<string, object>(); }   // none yet, or unreadable
        }

        public static string Get(string key, string fallback)
        {
            var all = Read();
            return all.ContainsKey(key) ? Json.Str(all, key) : fallback;
        }

        public static void Set(string key, string value)
        {
            var all = Read();
            all[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, Json.Write(all));
        }
    }
}
