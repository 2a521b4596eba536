/*
 * Holds the launcher's global settings: fixed connection and update endpoints, the game executable
 * path, and the UI language. Load reads the language from Launcher.ini beside the executable, and
 * Save writes it back, both through the Win32 private-profile functions.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace ElveRo
{
    public static class Config
    {
        public static string ServerIp = "connect.gameserver.example";
        public static int ServerPort = 44405;
        public static string UpdateUrl = "https://gameserver.example/updates/";
        public const string PatchFile = "patch.txt";
        
        public const string GameExeName = "main.exe"; 
        /// <summary>
        /// Built from AppPath when the class initializes, so the ini always sits next to the
        /// launcher binary whatever the working directory is.
        /// </summary>
        private static string _iniPath = Path.Combine(AppPath, "Launcher.ini");

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        public static string AppPath => AppDomain.CurrentDomain.BaseDirectory;
        public static string FullGameExePath => Path.Combine(AppPath, GameExeName);
        public static string CurrentLanguage = "EN";

        public static void Load()
        {
            if (File.Exists(_iniPath))
            {
                // The 255-character buffer caps the value read, and GetPrivateProfileString
                // supplies "EN" when the key is missing.
                StringBuilder temp = new StringBuilder(255);
                GetPrivateProfileString("Launcher", "CWLocalization", "EN", temp, 255, _iniPath);
                string lang = temp.ToString().ToUpper();
                // Only UA and EN are accepted after upper-casing, so "ua" becomes "UA" while "DE"
                // or an empty value falls back to "EN".
                CurrentLanguage = (lang == "UA" || lang == "EN") ? lang : "EN";
            }
            else
            {
                // A missing ini is created on first run holding the current language, EN by
                // default.
                Save(); 
            }
        }

        public static void Save()
        {
            if (!Directory.Exists(AppPath)) Directory.CreateDirectory(AppPath);
            WritePrivateProfileString("Launcher", "CWLocalization", CurrentLanguage, _iniPath);
        }
    }
}
