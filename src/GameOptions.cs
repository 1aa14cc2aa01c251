/*
 * Stores game settings as name=value lines in a multi-string registry value and turns them into a
 * game command line. Load passes the registry strings to Decode, and Save writes what Encode
 * builds; both walk the same reflected field list, so each internal instance field is kept under
 * its own name. BuildArguments checks the game folder and mod path, then maps settings to
 * switches, clamping numbers and dropping switches that other settings override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace JalnoVan
{
    internal sealed class GameOptions
    {
        private const string PreferenceKey = @"HKEY_CURRENT_USER\Software\Synodex\Launcher";
        private const string PreferenceName = "GameParameters";
        /// <summary>
        /// The Instance flag leaves out these static members and the constants, so only per-profile
        /// settings are stored; a new internal field is saved automatically, though Decode restores
        /// only bool, int and string fields.
        /// </summary>
        private static readonly FieldInfo[] Preferences = typeof(GameOptions).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

        internal bool MenuOnly;
        internal bool Use32Bit;
        internal bool NoBattleye;
        internal bool SkipIntro;
        internal bool NoSplash;
        internal bool Windowed;
        internal bool NoPause;
        internal bool BackgroundAudio;
        internal bool EmptyWorld;

        /// <summary>
        /// -1 means automatic: BuildArguments emits a number switch only above a threshold (2
        /// cores, 0 to 7 threads, 1024 MB, 128 MB), and the pane lists -1 as its automatic entry.
        /// </summary>
        internal int CPU = -1;
        internal int Threads = -1;
        internal int RAM = -1;
        internal int VRAM = -1;
        internal string Allocator = "";
        internal bool EnableHT;
        internal bool HugePages;
        internal bool NoCB;
        internal bool NoSound;

        internal bool ScriptErrors;
        internal bool NoLogs;
        internal bool CheckSignatures;
        internal bool Debug;
        internal bool CrashDiagnostics;

        /// <summary>
        /// A missing key yields null, and a value of another kind fails the string[] cast, so
        /// Decode returns defaults for both; access and I/O failures also give defaults.
        /// </summary>
        internal static GameOptions Load()
        {
            try
            {
                return Decode(Registry.GetValue(PreferenceKey, PreferenceName, null) as string[]);
            }
            catch (UnauthorizedAccessException) { return new GameOptions(); }
            catch (System.Security.SecurityException) { return new GameOptions(); }
            catch (IOException) { return new GameOptions(); }
        }

        /// <summary>
        /// Unlike Load, failures propagate to the caller.
        /// </summary>
        internal void Save()
        {
            Registry.SetValue(PreferenceKey, PreferenceName, Encode(), RegistryValueKind.MultiString);
        }

        internal string[] Encode()
        {
            List<string> records = new List<string>();
            foreach (FieldInfo preference in Preferences)
            {
                if (!preference.IsAssembly)
                    continue;
                // Invariant conversion writes bools as True/False, which bool.TryParse in Decode
                // reads back.
                records.Add(preference.Name + "=" + Convert.ToString(preference.GetValue(this), CultureInfo.InvariantCulture));
            }
            return records.ToArray();
        }

        // Unknown or malformed entries keep their defaults rather than failing
        // the whole profile.
        internal static GameOptions Decode(string[] records)
        {
            GameOptions options = new GameOptions();
            if (records == null)
                return options;

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string record in records)
            {
                // Empty records and those over 256 characters are ignored.
                if (string.IsNullOrEmpty(record) || record.Length > 256)
                    continue;
                // The separator is -1 with no '=' and 0 with an empty name; both are skipped.
                // Later '=' characters stay in the value, and a repeated name keeps its last
                // value.
                int separator = record.IndexOf('=');
                if (separator <= 0)
                    continue;
                values[record.Substring(0, separator)] = record.Substring(separator + 1);
            }
            foreach (FieldInfo preference in Preferences)
            {
                string value;
                if (!preference.IsAssembly || !values.TryGetValue(preference.Name, out value))
                    continue;
                bool flag;
                // The type tests are separate, so CPU=abc keeps -1 while CPU=4 sets 4; a string
                // field takes the raw text, so Allocator= restores an empty string.
                if (preference.FieldType == typeof(bool) && bool.TryParse(value, out flag))
                    preference.SetValue(options, flag);
                int number;
                if (preference.FieldType == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    preference.SetValue(options, number);
                if (preference.FieldType == typeof(string))
                    preference.SetValue(options, value);
            }
            return options;
        }

        /// <summary>
        /// Starts with system, then adds each library found as Dll\&lt;name&gt;.dll in the game
        /// folder, suffixed _x64 unless use32Bit: a 64-bit check with only jemalloc_bi_x64.dll
        /// gives system and jemalloc_bi_x64.
        /// </summary>
        internal static string[] GetAllocators(string gamePath, bool use32Bit)
        {
            List<string> allocators = new List<string> { "system" };
            if (!string.IsNullOrEmpty(gamePath))
            {
                string[] candidates = { "jemalloc_bi", "tbb4malloc_bi", "customMalloc_bi" };
                foreach (string candidate in candidates)
                {
                    string library = use32Bit ? candidate : candidate + "_x64";
                    if (File.Exists(Path.Combine(gamePath, "Dll", library + ".dll")))
                        allocators.Add(library);
                }
            }
            return allocators.ToArray();
        }

        internal string BuildArguments(string gamePath, string modPath, string password)
        {
            // The 32-bit executable is used only for a menu-only launch with Use32Bit; a server
            // launch takes the 64-bit one whatever Use32Bit holds.
            bool menu32 = MenuOnly && Use32Bit;
            string expected = menu32 ? "arma3.exe" : "arma3_x64.exe";
            if (string.IsNullOrEmpty(gamePath) || !File.Exists(Path.Combine(gamePath, expected)))
                throw new InvalidOperationException("В папке игры отсутствует " + expected + ".");
            bool usesMod = !string.IsNullOrWhiteSpace(modPath);
            // A mod path is required unless launching the menu only, and one containing a
            // semicolon, quote, line break or NUL is refused.
            if ((!MenuOnly && !usesMod) || (usesMod && modPath.IndexOfAny(new char[] { ';', '"', '\r', '\n', '\0' }) >= 0))
                throw new InvalidOperationException("Невозможно запустить Arma 3 с таким путём к моду. Проверьте папку установки игры.");

            List<string> arguments = new List<string> { "-noLauncher", (menu32 ? "-win32" : "-win64") };

            // -useBE is dropped only when MenuOnly and NoBattleye are both set.
            if (!MenuOnly || !NoBattleye)
                arguments.Add("-useBE");

            if (usesMod)
                arguments.Add(GameInstallation.Quote("-mod=" + modPath));
            if (!MenuOnly)
            {
                arguments.Add("-connect=play.synodex.example");
                arguments.Add("-port=2402");
                if (!string.IsNullOrEmpty(password))
                {
                    if (password.IndexOfAny(new char[] { '\r', '\n', '\0' }) >= 0)
                        throw new InvalidOperationException("Пароль сервера должен занимать одну строку.");
                    arguments.Add(GameInstallation.Quote("-password=" + password));
                }
            }
            if (SkipIntro) arguments.Add("-skipIntro");
            if (NoSplash) arguments.Add("-noSplash");
            if (Windowed) arguments.Add("-window");
            if (NoPause || BackgroundAudio && !NoSound) arguments.Add("-noPause");
            // Background audio implies no pause only while sound is on; with sound disabled
            // entirely, neither of its switches is passed.
            if (BackgroundAudio && !NoSound) arguments.Add("-noPauseAudio");
            if (EmptyWorld) arguments.Add("-world=empty");

            // Requested only while the core count is automatic, below 2.
            if (EnableHT && CPU < 2) arguments.Add("-enableHT");
            if (HugePages) arguments.Add("-hugePages");
            if (NoCB) arguments.Add("-noCB");
            if (NoSound) arguments.Add("-noSound");

            if (ScriptErrors) arguments.Add("-showScriptErrors");
            if (CheckSignatures) arguments.Add("-checkSignatures");
            // Crash diagnostics implies -debug, and either mode suppresses -noLogs.
            if (Debug || CrashDiagnostics) arguments.Add("-debug");
            if (CrashDiagnostics) arguments.Add("-debugCallExtension");
            if (NoLogs && !Debug && !CrashDiagnostics) arguments.Add("-noLogs");

            if (CPU >= 2)
                AddNumber(arguments, "-cpuCount=", Math.Min(CPU, Math.Max(2, Environment.ProcessorCount)));
            if (Threads >= 0 && Threads <= 7)
                AddNumber(arguments, "-exThreads=", (Threads & 6) != 0 ? Threads | 1 : Threads);
            if (RAM >= 1024)
                AddNumber(arguments, "-maxMem=", menu32 ? Math.Min(3071, RAM) : RAM);
            if (VRAM >= 128)
                AddNumber(arguments, "-maxVRAM=", VRAM);
            if (!string.IsNullOrEmpty(Allocator))
            {
                // Looked up case-insensitively for the launch's bitness; a stored _x64 name on a
                // 32-bit launch is not found and becomes -malloc=system.
                string[] available = GetAllocators(gamePath, menu32);
                string selected = Array.Find(available, delegate(string name) { return string.Equals(name, Allocator, StringComparison.OrdinalIgnoreCase); });
                arguments.Add("-malloc=" + (selected ?? "system"));
            }

            // Only the mod and password switches go through Quote; the rest are built from
            // constants, numbers and allocator names without spaces.
            return string.Join(" ", arguments);
        }

        private static void AddNumber(List<string> arguments, string prefix, int number)
        {
            arguments.Add(prefix + number.ToString(CultureInfo.InvariantCulture));
        }
    }
}
