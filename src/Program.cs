/*
 * Starts the program as a single instance guarded by a named mutex and runs the main window with
 * settings loaded from disk. Settings holds per-user options and stores them as JSON in a folder
 * under the user's application data, falling back to defaults when the file is absent or
 * unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelreVan
{
    // ── точка входа: одна копия, окно + трей ──
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            bool created;
            // The Global\ prefix makes the mutex machine-wide across sessions; created is false
            // when another instance owns it, and the using block holds it until Application.Run
            // returns.
            using (var mutex = new Mutex(true, @"Global\WelreVan-single", out created))
            {
                if (!created)
                {
                    MessageBox.Show("WelreVan уже запущен — значок в трее рядом с часами.", "WelreVan");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(Settings.Load()));
            }
        }
    }

    // ── настройки на этом устройстве ──
    internal class Settings
    {
        public static readonly string Dir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelreVan");

        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        /// <summary>
        /// Base address of the account server; runs and tests here point it at the stand-in.
        /// </summary>
        public string ApiUrl { get; set; } = "https://garratro.example/vpn/api/";
        public string Token { get; set; }
        /// <summary>
        /// Server key chosen in the main window; "auto" is the pseudo-entry placed first in the
        /// server list.
        /// </summary>
        public string Node { get; set; } = "auto";      // "auto" или ключ сервера
        public string SplitMode { get; set; } = "all";
        public List<string> SplitApps { get; set; } = new List<string>();
        public bool TrayHintShown { get; set; }
        public bool ConnectOnStart { get; set; }

        public static Settings Load()
        {
            try
            {
                // A missing file, a read or parse error, or a null result all yield default
                // settings.
                if (File.Exists(FilePath))
                    return Api.Json.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
            catch { }
            return new Settings();
        }

        public void Save()
        {
            // CreateDirectory does nothing when the folder exists; write errors propagate to the
            // caller.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, Api.Json.Serialize(this));
        }
    }
}
