using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace JalnoVan
{
    /// <summary>
    /// The Arma 3 and TeamSpeak folders the launcher works with, remembered in the registry beside
    /// the game options, and the search and launch that use them.
    /// </summary>
    internal sealed class GameInstallation
    {
        private const string PreferenceKey = @"HKEY_CURRENT_USER\Software\Synodex\Launcher";

        internal string GamePath { get; private set; }
        internal string VoicePath { get; private set; }

        /// <summary>
        /// Only reads what was remembered; the UI calls Detect when it needs the game.
        /// </summary>
        internal GameInstallation()
        {
            GamePath = Value(PreferenceKey, "GamePath");
            VoicePath = Value(PreferenceKey, "VoicePath");
        }

        // These are read often by the UI, so a path LocalMod refuses or can't read counts as not
        // found instead of throwing.
        internal bool GameReady { get { return Safe(delegate { return LocalMod.PathForGame(GamePath); }).Length != 0; } }
        internal string ModPath { get { return Safe(delegate { return LocalMod.FindInstalled(GamePath); }); } }
        internal bool ModReady { get { return LocalMod.HasMod(ModPath); } }

        internal string ModStatus
        {
            get
            {
                string version = Safe(delegate { return LocalMod.VersionForGame(GamePath); });
                return version.Length != 0 ? "Установлена версия " + version : "Мод не установлен";
            }
        }

        /// <summary>
        /// Keeps a game folder that still holds the game, else takes the first one found and
        /// remembers it; then looks for TeamSpeak the same way.
        /// </summary>
        internal void Detect()
        {
            if (!GameReady)
                foreach (string folder in GameFolders())
                {
                    if (Safe(delegate { return LocalMod.PathForGame(folder); }).Length == 0)
                        continue;
                    GamePath = folder;
                    Remember("GamePath", folder);
                    break;
                }
            DetectVoice();
        }

        /// <summary>
        /// Runs on every voice poll, so it only reads the registry and the running clients.
        /// </summary>
        internal void DetectVoice()
        {
            if (VoiceInstallation.IsClientExecutable(VoicePath))
                return;
            string found = FindVoice();
            if (found == null)
                return;
            VoicePath = found;
            Remember("VoicePath", found);
        }

        /// <summary>
        /// A path LocalMod refuses throws its IOException, and a failed save throws the registry's
        /// exception; either way the old path stays.
        /// </summary>
        internal void SetGamePath(string path)
        {
            LocalMod.PathForGame(path);
            Registry.SetValue(PreferenceKey, "GamePath", path, RegistryValueKind.String);
            GamePath = path;
        }

        internal void SetVoicePath(string path)
        {
            Registry.SetValue(PreferenceKey, "VoicePath", path, RegistryValueKind.String);
            VoicePath = path;
        }

        internal void Launch(string password, GameOptions options)
        {
            string arguments = options.BuildArguments(GamePath, ModReady ? ModPath : null, password);
            // The same executable that BuildArguments checked for.
            string program = Path.Combine(GamePath, options.MenuOnly && options.Use32Bit ? "arma3.exe" : "arma3_x64.exe");
            using (Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = GamePath })) { }
        }

        /// <summary>
        /// Quotes one argument the way Windows programs split a command line: backslashes count as
        /// literal unless a quote follows them, so only those are doubled and the quote escaped.
        /// </summary>
        internal static string Quote(string argument)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in argument)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(character);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        private static IEnumerable<string> GameFolders()
        {
            yield return Value(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Bohemia Interactive\arma 3", "main");
            yield return Value(@"HKEY_LOCAL_MACHINE\SOFTWARE\Bohemia Interactive\arma 3", "main");
            string steam = Value(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath");
            if (!string.IsNullOrEmpty(steam))
                yield return Safe(delegate { return Path.Combine(steam, "steamapps", "common", "Arma 3"); });
        }

        private static string FindVoice()
        {
            string running = VoiceInstallation.RunningClientPath();
            if (VoiceInstallation.IsClientExecutable(running))
                return running;
            foreach (string root in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
            {
                string folder = Value(root + @"\Software\TeamSpeak 3 Client", null);
                if (string.IsNullOrEmpty(folder))
                    continue;
                foreach (string name in new[] { "ts3client_win64.exe", "ts3client_win32.exe" })
                {
                    string candidate = Safe(delegate { return Path.Combine(folder, name); });
                    if (VoiceInstallation.IsClientExecutable(candidate))
                        return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// A registry failure reads as a missing value, as GameOptions.Load falls back.
        /// </summary>
        private static string Value(string key, string name)
        {
            try
            {
                return Registry.GetValue(key, name, null) as string;
            }
            catch (UnauthorizedAccessException) { return null; }
            catch (SecurityException) { return null; }
            catch (IOException) { return null; }
        }

        // A search result is still used for this session when it can't be remembered.
        private static void Remember(string name, string path)
        {
            try
            {
                Registry.SetValue(PreferenceKey, name, path, RegistryValueKind.String);
            }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (IOException) { }
        }

        private static string Safe(Func<string> read)
        {
            try
            {
                return read() ?? "";
            }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
            catch (SecurityException) { return ""; }
            catch (ArgumentException) { return ""; }
            catch (NotSupportedException) { return ""; }
        }
    }
}
