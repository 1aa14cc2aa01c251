/*
 * Checks whether a chosen voice-client executable and the TFAR 1.0.341 x64 plugin are installed,
 * enabled and loaded, and builds Russian status texts for each. The one-argument Inspect finds the
 * profile plugins folder. The three-argument Inspect then reads the client version from the
 * executable's PE header and version resource, and runs a RadioScan over the profile, client and
 * config plugin folders. It then asks a runtime reader what the single running client in this
 * session has loaded. RadioScan finds plugins by name, size and SHA-256 digest, and asks
 * ReadAddons which plugins the profile's settings.db marks as enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalnoVan
{
    /// <summary>
    /// Holds the result of one inspection. Every property is set only inside the static Inspect, so
    /// an instance is a snapshot that is never refreshed.
    /// </summary>
    internal sealed class VoiceInstallation
    {
        /// <summary>
        /// The only client version treated as compatible. ReadClientVersion builds a three-part
        /// Version, so equality compares major, minor and build: 3.6.1 or 3.6.3 both fail.
        /// </summary>
        static readonly Version RequiredClient = new Version(3,6,2);
        /// <summary>
        /// Case-insensitive. It matches "TFAR" only where a word begins, so "myTFAR" fails. It also
        /// matches the long name with optional spaces, underscores or dashes between the words, so
        /// "task_force-radio" and "TaskForceArrowheadRadio" both match.
        /// </summary>
        static readonly Regex RadioName = new Regex(@"(?:\bTFAR|task[\s_-]*force[\s_-]*(?:arrowhead[\s_-]*)?radio)", RegexOptions.IgnoreCase);
        const string RadioDigest = "18634EECEF7F25CEB51652439FE0E918162A8D4CEBAC95FA5CF32C49EB791C7A";
        /// <summary>
        /// Byte length the exact build must have. A DLL whose name and version strings don't match
        /// is still checked if it has this length, so a renamed copy is still found.
        /// </summary>
        const long RadioSize = 5282800;

        internal bool ClientCompatible { get; private set; }
        internal bool PluginCompatible { get; private set; }
        internal bool ReviewRequired { get; private set; }
        internal bool NeedsRepair { get; private set; }
        internal bool VerifiedPluginInstalled { get; private set; }
        internal bool ClientRunning { get; private set; }
        internal bool SelectedClientRunning { get; private set; }
        internal string RuntimeSummary { get; private set; }
        internal bool Ready { get; private set; }
        internal string ClientSummary { get; private set; }
        internal string PluginSummary { get; private set; }
        internal string Details { get; private set; }
        internal string UserPluginFolder { get; private set; }
        internal string ClientPluginFolder { get; private set; }

        /// <summary>
        /// True for any recognised version-3 client of either bitness, including ones
        /// SupportsClient rejects.
        /// </summary>
        internal static bool IsClientExecutable(string path) { return ReadClientVersion(path) != null; }
        /// <summary>
        /// Needs both the exact version and the 64-bit file name. A null version compares unequal
        /// to RequiredClient, so path is never touched when no client was recognised.
        /// </summary>
        internal static bool SupportsClient(string path, Version version) { return version == RequiredClient && path.EndsWith("win64.exe", StringComparison.OrdinalIgnoreCase); }

        internal static Version ReadClientVersion(string path)
        {
            // The rooted check keeps a relative path from being resolved against the current
            // directory.
            if(!File.Exists(path) || !Path.IsPathRooted(path)) return null;
            string name=Path.GetFileName(path);
            bool win64=string.Equals(name,"ts3client_win64.exe",StringComparison.OrdinalIgnoreCase);
            if(!win64 && !string.Equals(name,"ts3client_win32.exe",StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                // A win64-named file with an x86 header is rejected here. The stream is closed
                // before FileVersionInfo opens the file.
                using(var stream=File.OpenRead(path)) if(Architecture(stream)!=(win64?"x64":"x86")) return null;
                var info=FileVersionInfo.GetVersionInfo(path);
                if(!string.Equals(info.ProductName,"TeamSpeak 3 Client",StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(info.FileDescription,"TeamSpeak 3 Client",StringComparison.OrdinalIgnoreCase)) return null;
                // The product version wins. The file version is read only when the product major
                // isn't 3, and if neither is 3 the method falls through to null.
                if(info.ProductMajorPart==3) return new Version(3,info.ProductMinorPart,info.ProductBuildPart);
                if(info.FileMajorPart==3) return new Version(3,info.FileMinorPart,info.FileBuildPart);
            }
            catch(IOException){}
            catch(UnauthorizedAccessException){}
            catch(SecurityException){}
            catch(Win32Exception){}
            return null;
        }

        /// <summary>
        /// Looks for the profile folder in this order: the environment variable, then a config
        /// folder beside the executable if the registry says that install uses local config, then
        /// TS3Client under roaming app data. Example: with the variable unset and ConfigLocation
        /// "1" for C:\X, the result is C:\X\config\plugins. If a rooted full path can't be formed,
        /// a null folder is passed on, which RadioScan marks incomplete.
        /// </summary>
        internal static VoiceInstallation Inspect(string voicePath)
        {
            string config=Environment.GetEnvironmentVariable("TS3_CONFIG_DIR");
            if(string.IsNullOrWhiteSpace(config))
            {
                string directory=File.Exists(voicePath)?Path.GetDirectoryName(voicePath):null;
                config=UsesInstallationConfig(directory)?Path.Combine(directory,"config"):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"TS3Client");
            }
            try
            {
                // Trims whitespace and surrounding quotes, and expands %VAR% references, before
                // the rooted check. A path that is still relative is dropped.
                config=Environment.ExpandEnvironmentVariables(config.Trim().Trim('"'));
                if(Path.IsPathRooted(config)) return Inspect(voicePath, Path.Combine(Path.GetFullPath(config),"plugins"));
            }
            catch(ArgumentException){}catch(NotSupportedException){}catch(IOException){}catch(SecurityException){}
            return Inspect(voicePath,null);
        }
        /// <summary>
        /// Looks through current-user and local-machine keys, native and 32-bit view, for one whose
        /// default value names the executable's directory. The first match decides: true only if
        /// its ConfigLocation reads "1". Only the registry value goes through GetFullPath; both
        /// sides have trailing backslashes trimmed and are compared ignoring case.
        /// </summary>
        static bool UsesInstallationConfig(string directory)
        {
            if(string.IsNullOrEmpty(directory)) return false;
            foreach(var root in new[]{"HKEY_CURRENT_USER","HKEY_LOCAL_MACHINE"}) foreach(var subkey in new[]{"\\Software\\TeamSpeak 3 Client","\\Software\\WOW6432Node\\TeamSpeak 3 Client"})
            try
            {
                // Registry.GetValue returns null for a missing key, which the continue below
                // skips.
                string installation=Registry.GetValue(root+subkey,null,null) as string;
                if(string.IsNullOrEmpty(installation) || !string.Equals(Path.GetFullPath(installation).TrimEnd('\\'),directory.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) continue;
                return Convert.ToString(Registry.GetValue(root+subkey,"ConfigLocation",""))=="1";
            }
            catch(ArgumentException){}catch(NotSupportedException){}catch(IOException){}catch(UnauthorizedAccessException){}catch(SecurityException){}
            return false;
        }

        /// <summary>
        /// Production entry point that checks the live processes.
        /// </summary>
        internal static VoiceInstallation Inspect(string voicePath, string userPluginFolder)
        {
            return Inspect(voicePath, userPluginFolder, InspectRunningClient);
        }
        /// <summary>
        /// Closed means no client in this session; Ambiguous, more than one; OtherClient, a single
        /// client that isn't the selected executable; Unavailable, the process couldn't be read.
        /// ModuleAbsent and ModulePresent mean the selected client runs without or with a verified
        /// DLL loaded.
        /// </summary>
        internal enum VoiceRuntime { Closed, OtherClient, Ambiguous, Unavailable, ModuleAbsent, ModulePresent }
        /// <summary>
        /// The runtime reader is passed in, so the scan can run without real processes. It gets the
        /// selected path and the full paths of exact DLLs found in selected folders.
        /// </summary>
        internal static VoiceInstallation Inspect(string voicePath, string userPluginFolder, Func<string,HashSet<string>,VoiceRuntime> readRuntime)
        {
            var result=new VoiceInstallation{UserPluginFolder=userPluginFolder};
            Version clientVersion=ReadClientVersion(voicePath);
            string clientFolder=clientVersion==null?null:Path.GetDirectoryName(voicePath);
            // Bitness comes from the file name, which ReadClientVersion has already checked
            // against the PE header.
            string selectedArch=clientFolder==null?null:voicePath.EndsWith("win64.exe",StringComparison.OrdinalIgnoreCase)?"x64":"x86";
            result.ClientCompatible=SupportsClient(voicePath, clientVersion);
            if(clientVersion==null) result.ClientSummary="Клиент TeamSpeak не найден на компьютере.";
            else
            {
                result.ClientSummary="Установлен TeamSpeak "+clientVersion+" "+selectedArch+".";
                if(!result.ClientCompatible) result.ClientSummary+=" В нём доступен обычный голосовой чат.";
                // A recognised but unsupported client still gets its plugins folder scanned.
                result.ClientPluginFolder=Path.Combine(clientFolder,"plugins");
            }
            var scan=new RadioScan(userPluginFolder);
            var checkedFolders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] pluginFolders={userPluginFolder,result.ClientPluginFolder};
            foreach(var folder in pluginFolders) if(folder!=null && checkedFolders.Add(folder)) scan.Folder(folder,true);
            // The config\plugins folder beside the executable is scanned as not selected: its
            // files are listed in Details but never change the counts.
            if(clientFolder!=null) { var staleFolder=Path.Combine(clientFolder,"config","plugins"); if(checkedFolders.Add(staleFolder)) scan.Folder(staleFolder,false); }
            // Compatible needs exactly one enabled exact build, no other x64 radio DLL, a complete
            // scan and all sounds present. Example: Verified=1 with Other64=1 fails and gets the
            // several-plugins text.
            result.PluginCompatible = scan.Verified==1 && scan.Other64==0 && !scan.Incomplete && scan.MissingSounds==0;
            result.NeedsRepair = scan.Verified==1 && scan.MissingSounds>0;
            // True when not compatible but the scan was incomplete or an exact copy was found,
            // enabled or disabled. A missing plugin, or only other builds, leaves it false.
            result.ReviewRequired = !result.PluginCompatible && (scan.Incomplete || scan.Verified>0 || scan.Disabled);
            // The order of the chain sets priority: an incomplete scan is reported first, then
            // duplicates, missing sounds, success, disabled, another x64 build, another bitness,
            // and nothing found.
            if(scan.Incomplete) result.PluginSummary="Не удалось полностью проверить файлы TFAR.";
            else if(scan.Verified>1 || (scan.Verified>0 && scan.Other64>0)) result.PluginSummary="Обнаружено несколько плагинов TFAR x64. Оставьте включённым только 1.0.341.";
            else if(scan.Verified==1 && scan.MissingSounds>0) result.PluginSummary="Неполная установка TFAR 1.0.341. Переустановите плагин для восстановления звуков рации.";
            else if(scan.Verified==1) result.PluginSummary="Установлен TFAR 1.0.341 x64.";
            else if(scan.Disabled) result.PluginSummary="TFAR 1.0.341 выключен. Включите его в дополнениях TeamSpeak.";
            else if(scan.Other64>0) result.PluginSummary="Установлена другая сборка TFAR. Нужен TFAR 1.0.341 x64.";
            else if(scan.OtherArch) result.PluginSummary="Найден TFAR другой разрядности. Нужен плагин 1.0.341 x64.";
            else result.PluginSummary="Плагин TFAR 1.0.341 x64 не найден.";
            result.VerifiedPluginInstalled=scan.Verified>0 || scan.Disabled;
            // Enablement is confirmed only if settings.db was read in full and an exact file's
            // name was listed as enabled.
            if(result.PluginCompatible) result.PluginSummary+= scan.EnablementKnown && scan.Registered?" Включён в настройках дополнений.":" Включение в настройках дополнений не подтверждено.";
            VoiceRuntime runtime=readRuntime(voicePath,scan.VerifiedPaths);
            // Every state but Closed counts as running, Unavailable included.
            result.ClientRunning=runtime!=VoiceRuntime.Closed;
            result.SelectedClientRunning=runtime==VoiceRuntime.ModulePresent || runtime==VoiceRuntime.ModuleAbsent;
            switch(runtime)
            {
                case VoiceRuntime.Closed:
                    result.RuntimeSummary="TeamSpeak закрыт. Запустите клиент для проверки загрузки рации.";
                    break;
                case VoiceRuntime.OtherClient:
                    result.RuntimeSummary="Запущена другая копия TeamSpeak. Закройте её и откройте выбранный клиент через лаунчер.";
                    break;
                case VoiceRuntime.Ambiguous:
                    result.RuntimeSummary="Обнаружено несколько клиентов TeamSpeak. Оставьте открытым выбранный клиент и повторите проверку.";
                    break;
                case VoiceRuntime.Unavailable:
                    result.RuntimeSummary="Не удалось проверить запущенный TeamSpeak. Запустите его и лаунчер под одной учётной записью с одинаковыми правами.";
                    break;
                case VoiceRuntime.ModulePresent:
                    // Ready needs the module loaded, a compatible client and plugin, and readable
                    // settings. Registered is not required.
                    result.Ready=result.ClientCompatible && result.PluginCompatible && scan.EnablementKnown;
                    result.RuntimeSummary="TeamSpeak загрузил DLL TFAR 1.0.341.";
                    if(!scan.EnablementKnown) result.RuntimeSummary+=" Состояние настроек дополнений определить не удалось.";
                    break;
                default:
                    result.RuntimeSummary=result.VerifiedPluginInstalled
                        ? "TeamSpeak запущен. Совместимый TFAR не загружен. Включите Task Force Radio в дополнениях и перезапустите TeamSpeak."
                        : "TeamSpeak запущен. Совместимый TFAR не загружен.";
                    break;
            }
            result.Details=string.Join(Environment.NewLine, scan.Lines.ToArray());
            return result;
        }

        /// <summary>
        /// Returns client processes in this process's session, undisposed: the caller must dispose
        /// them. Ones from other sessions, or whose session can't be read, are disposed at once.
        /// </summary>
        private static List<Process> CurrentClients()
        {
            int session; using(var self=Process.GetCurrentProcess()) session=self.SessionId;
            var clients=new List<Process>();
            foreach(var name in new[]{"ts3client_win64","ts3client_win32"})
                foreach(var candidate in Process.GetProcessesByName(name))
                {
                    bool sameSession=false; try { sameSession=candidate.SessionId==session; } catch(InvalidOperationException){}
                    if(sameSession) clients.Add(candidate); else candidate.Dispose();
                }
            return clients;
        }
        /// <summary>
        /// Returns the main module path only when exactly one client runs in this session; none,
        /// several or any listed exception gives null. The finally block disposes every handle.
        /// </summary>
        internal static string RunningClientPath()
        {
            List<Process> clients=null;
            try
            {
                clients=CurrentClients();
                var main=clients.Count==1 ? clients[0].MainModule : null;
                return main!=null ? main.FileName : null;
            }
            catch(InvalidOperationException){return null;}catch(Win32Exception){return null;}catch(SecurityException){return null;}catch(IOException){return null;}
            finally { if(clients!=null) foreach(var client in clients) client.Dispose(); }
        }
        /// <summary>
        /// The order matters. Count first, so two clients give Ambiguous without reading modules.
        /// Then the fully resolved selected path is compared with the main module. Only then are
        /// loaded modules compared with the scan's full paths, ignoring case via that set's
        /// comparer.
        /// </summary>
        internal static VoiceRuntime InspectRunningClient(string selectedPath, HashSet<string> candidates)
        {
            List<Process> clients=null;
            try
            {
                clients=CurrentClients(); if(clients.Count==0) return VoiceRuntime.Closed; if(clients.Count>1) return VoiceRuntime.Ambiguous;
                var client=clients[0]; var main=client.MainModule; if(main==null) return VoiceRuntime.Unavailable;
                // An empty selected path gives OtherClient even when a client is running.
                if(string.IsNullOrEmpty(selectedPath) || !string.Equals(Path.GetFullPath(selectedPath),main.FileName,StringComparison.OrdinalIgnoreCase)) return VoiceRuntime.OtherClient;
                if(candidates.Count>0) foreach(ProcessModule module in client.Modules) if(candidates.Contains(module.FileName)) return VoiceRuntime.ModulePresent;
                return VoiceRuntime.ModuleAbsent;
            }
            catch(InvalidOperationException){return VoiceRuntime.Unavailable;}catch(Win32Exception){return VoiceRuntime.Unavailable;}catch(SecurityException){return VoiceRuntime.Unavailable;}catch(IOException){return VoiceRuntime.Unavailable;}catch(ArgumentException){return VoiceRuntime.Unavailable;}
            finally { if(clients!=null) foreach(var client in clients) client.Dispose(); }
        }

        /// <summary>
        /// Checks the DOS "MZ" signature, follows the PE header offset stored at byte 60 to the
        /// "PE\0\0" signature, and maps the machine field that follows. The reader leaves the
        /// stream open so the caller can rewind and hash it. Any other layout returns the
        /// unknown-format text.
        /// </summary>
        private static string Architecture(Stream stream)
        {
            using(var reader=new BinaryReader(stream,Encoding.UTF8,true))
            {
                // 64 bytes is the DOS header size, which holds the offset read at byte 60.
                if(stream.Length>=64 && reader.ReadUInt16()==0x5A4D)
                {
                    stream.Position=60; int offset=reader.ReadInt32();
                    // The offset must lie past the DOS header and leave 6 bytes for the signature
                    // and machine field: a 1000-byte file allows 64 to 994.
                    if(offset>=64 && offset<=stream.Length-6)
                    {
                        stream.Position=offset;
                        if(reader.ReadUInt32()==0x00004550)
                            switch(reader.ReadUInt16())
                            {
                                case 0x8664: return "x64"; case 0x014C: return "x86"; case 0xAA64: return "ARM64";
                            }
                    }
                }
                // InspectFile compares this exact text, so both must change together.
                return "неизвестного формата";
            }
        }
        /// <summary>
        /// Gathers findings over several Folder calls. Only selected folders change the counts;
        /// Lines records files from every folder.
        /// </summary>
        private sealed class RadioScan
        {
            /// <summary>
            /// Verified counts enabled exact builds, Other64 counts other x64 radio DLLs, and
            /// MissingSounds is summed over all verified copies.
            /// </summary>
            internal int Verified, Other64, MissingSounds;
            internal bool Incomplete, Disabled, OtherArch, Registered;
            /// <summary>
            /// True only when ReadAddons read the settings database to the end.
            /// </summary>
            internal readonly bool EnablementKnown;
            private readonly HashSet<string> disabledNames, enabledNames;
            internal readonly List<string> Lines=new List<string>();
            internal readonly HashSet<string> VerifiedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            internal RadioScan(string profilePlugins)
            {
                // With no profile folder the scan starts incomplete, and ReadAddons returns false
                // with empty sets.
                Incomplete=profilePlugins==null;
                EnablementKnown=ReadAddons.Read(profilePlugins,out disabledNames,out enabledNames);
            }
            /// <summary>
            /// A missing folder is skipped silently. An unreadable folder or file is recorded, and
            /// only a selected one marks the scan incomplete.
            /// </summary>
            internal void Folder(string path, bool selected)
            {
                try
                {
                    foreach(var file in Directory.GetFiles(path,"*.dll"))
                    {
                        // The "*.dll" search pattern can also return longer extensions such as
                        // ".dllx", so the extension is checked exactly.
                        if(!Path.GetExtension(file).Equals(".dll",StringComparison.OrdinalIgnoreCase)) continue;
                        try { InspectFile(file,selected); }
                        catch(IOException){Unreadable(file,selected);}catch(UnauthorizedAccessException){Unreadable(file,selected);}catch(Win32Exception){Unreadable(file,selected);}catch(SecurityException){Unreadable(file,selected);}
                    }
                }
                catch(DirectoryNotFoundException){}catch(IOException){Unreadable(path,selected);}catch(UnauthorizedAccessException){Unreadable(path,selected);}catch(SecurityException){Unreadable(path,selected);}
            }
            void Unreadable(string path,bool selected) { if(selected) Incomplete=true; Lines.Add("Не удалось прочитать · "+path); }
            void InspectFile(string file,bool selected)
            {
                string stem=Path.GetFileNameWithoutExtension(file);
                var info=FileVersionInfo.GetVersionInfo(file);
                bool namedRadio=RadioName.IsMatch(info.ProductName??"")
                    || RadioName.IsMatch(info.FileDescription??"")
                    || RadioName.IsMatch(info.OriginalFilename??"");
                bool matched=RadioName.IsMatch(stem) || namedRadio;
                if(!matched && new FileInfo(file).Length!=RadioSize) return;
                string arch; bool exact=false;
                using(var stream=File.OpenRead(file))
                {
                    arch=Architecture(stream);
                    // Only x64 files of the exact size are hashed.
                    if(arch=="x64" && stream.Length==RadioSize)
                    {
                        // Architecture moved the stream forward, so it rewinds to hash the whole
                        // file.
                        stream.Position=0;
                        // BitConverter gives dashed uppercase hex, and removing the dashes matches
                        // RadioDigest's format.
                        using(var sha=SHA256.Create()) exact=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")==RadioDigest;
                    }
                }
                if(!matched && !exact) return;
                // Label priority: exact digest, then a matching version string with major version
                // 1, then x86, else unverified.
                string build="Непроверенная сборка TFAR";
                if(exact) build="TFAR 1.0.341";
                else if(namedRadio && (info.FileMajorPart==1 || info.ProductMajorPart==1)) build="TFAR 1.x";
                else if(arch=="x86") build="TFAR";
                // Strips the bitness suffix before the addon lookup: "radio_win64.dll" is looked
                // up as "radio".
                string name=Regex.Replace(stem,"_win(?:32|64)$","",RegexOptions.IgnoreCase);
                bool disabled= selected && disabledNames.Contains(name);
                Lines.Add(build+" "+arch+(arch=="x86"?" · для 32-битного клиента":"")+(disabled?" · выключен":"")+(selected?"":" · другой профиль")+" · "+file);
                if(!selected) return;
                // The path is kept even for a disabled copy, so a loaded disabled copy still gives
                // ModulePresent.
                if(exact) VerifiedPaths.Add(Path.GetFullPath(file));
                // A disabled exact copy sets Disabled and isn't counted. A disabled non-exact file
                // changes no counter.
                if(disabled) { if(exact) Disabled=true; return; }
                if(exact)
                {
                    Verified++; Registered|=enabledNames.Contains(name);
                    // Sounds are looked for in radio-sounds beside the DLL. Each missing or empty
                    // file counts once: two missing gives MissingSounds 2 and NeedsRepair.
                    string soundFolder=Path.Combine(Path.GetDirectoryName(file),"radio-sounds");
                    int missing=0;
                    foreach(var sound in ExpectedSounds())
                    {
                        var sample=new FileInfo(Path.Combine(soundFolder,sound));
                        if(!sample.Exists || sample.Length==0) missing++;
                    }
                    MissingSounds+=missing;
                    if(missing>0) Lines.Add("Отсутствуют или пусты звуковые файлы (" + missing + " из 18) · " + soundFolder);
                }
                else if(arch=="x64") Other64++;
                else if(arch=="неизвестного формата") Incomplete=true;
                else OtherArch=true;
            }
            static IEnumerable<string> ExpectedSounds()
            {
                yield return "on.wav";
                yield return "off.wav";
                foreach(var theater in new[]{"ab","dd","lr","sw"})
                    foreach(var sound in new[]{"local_start","local_end","remote_start","remote_end"})
                        yield return Path.Combine(theater,sound+".wav");
            }
        }

        /// <summary>
        /// Reads plugin enable flags from settings.db in the parent of the plugins folder, loading
        /// the SQLite library only from System32.
        /// </summary>
        private static class ReadAddons
        {
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true,EntryPoint="sqlite3_open_v2",CharSet=CharSet.Ansi)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [return:MarshalAs(UnmanagedType.I4)] static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPStr)] string uri, out IntPtr db, int flags, IntPtr vfs);
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,ExactSpelling=true,EntryPoint="sqlite3_prepare16_v2",CharSet=CharSet.Unicode)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            [return:MarshalAs(UnmanagedType.I4)] static extern int sqlite3_prepare16_v2(IntPtr db, [MarshalAs(UnmanagedType.LPWStr)] string sql, int bytes, out IntPtr stmt, IntPtr tail);
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_step")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)][return:MarshalAs(UnmanagedType.I4)] static extern int sqlite3_step(IntPtr stmt);
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_column_text16")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] static extern IntPtr sqlite3_column_text16(IntPtr stmt, int column);
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_finalize")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)][return:MarshalAs(UnmanagedType.I4)] static extern int sqlite3_finalize(IntPtr stmt);
            [DllImport("winsqlite3.dll",CallingConvention=CallingConvention.Cdecl,EntryPoint="sqlite3_close")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)][return:MarshalAs(UnmanagedType.I4)] static extern int sqlite3_close(IntPtr db);
            /// <summary>
            /// Each Addons value is read as newline-separated key=value lines. A row needs a
            /// type=PLUGIN line and an info= line. With enabled=false the name goes to disabled,
            /// otherwise to enabled. Example: "info=radio\ntype=plugin\nenabled=false" gives
            /// disabled {radio}. Returns true only when the query runs to the end.
            /// </summary>
            internal static bool Read(string plugins,out HashSet<string> disabled,out HashSet<string> enabled)
            {
                disabled=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                enabled=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if(string.IsNullOrEmpty(plugins)) return false;
                var folder=Path.GetDirectoryName(plugins); if(string.IsNullOrEmpty(folder)) return false;
                var file=Path.Combine(folder,"settings.db");
                // If a -wal file exists without its -shm file, the database is treated as
                // unreadable.
                if(!File.Exists(file) || (File.Exists(file+"-wal") && !File.Exists(file+"-shm"))) return false;
                IntPtr db=IntPtr.Zero,stmt=IntPtr.Zero;
                // Read-only and URI-filename open flags.
                const int READONLY_URI=0x00000001|0x00000040;
                try
                {
                    // The file URI adds mode=ro, so read-only is requested both by flag and in the
                    // URI.
                    string uri=new Uri(Path.GetFullPath(file)).AbsoluteUri+"?mode=ro";
                    if(sqlite3_open_v2(uri,out db,READONLY_URI,IntPtr.Zero)!=0) return false;
                    // The SQL filter is loose (a substring, at most 32768 characters). The C#
                    // below requires an exact type line. A byte count of -1 reads the SQL up to
                    // its terminator.
                    if(sqlite3_prepare16_v2(db,"SELECT value FROM Addons WHERE length(value) <= 32768 AND instr(lower(value), 'type=plugin') > 0",-1,out stmt,IntPtr.Zero)!=0) return false;
                    while(true)
                    {
                        var result=sqlite3_step(stmt);
                        // 100 is a row and 101 the end. Any other code breaks out to the failure
                        // path.
                        if(result==100)
                        {
                            var value=Marshal.PtrToStringUni(sqlite3_column_text16(stmt,0));
                            if(!string.IsNullOrEmpty(value))
                            {
                                var lines=value.Replace("\r","").Split('\n');
                                if(Array.Exists(lines,v=>v.Equals("type=PLUGIN",StringComparison.OrdinalIgnoreCase)))
                                {
                                    string name=Array.Find(lines,v=>v.StartsWith("info=",StringComparison.OrdinalIgnoreCase)); if(name!=null) name=name.Substring(5);
                                    if(name!=null)
                                    {
                                        if(Array.Exists(lines,v=>v.Equals("enabled=false",StringComparison.OrdinalIgnoreCase))) disabled.Add(name);
                                        else enabled.Add(name);
                                    }
                                }
                            }
                        }
                        else if(result==101) return true;
                        else break;
                    }
                }
                catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
                finally { if(stmt!=IntPtr.Zero) sqlite3_finalize(stmt); if(db!=IntPtr.Zero) sqlite3_close(db); }
                // Clears partial results, so a failed read never leaves some names marked enabled
                // or disabled.
                disabled.Clear(); enabled.Clear();
                return false;
            }
        }
    }
}
