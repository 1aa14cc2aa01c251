/*
 * Launches an installed voice client against a fixed server link, opens the client download link,
 * and installs a bundled plugin package into that client. The package is extracted from an
 * embedded resource into a per-user cache and is accepted only when its size and SHA-256 digest
 * match the constants. InstallPluginAsync checks both again, also checks the digest of the
 * client's own add-on installer, then runs that installer and waits for it. Failures meant for the
 * user are raised as InvalidOperationException with a message ready for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace JalnoVan
{
    internal static class VoiceActions
    {
        private const string ServerLink = "ts3server://voice.example";
        private const string ClientDownload = "https://files.teamspeak-services.com/releases/client/3.6.2/TeamSpeak3-Client-win64-3.6.2.exe";
        private const int PackageBytes = 8539441;
        /// <summary>
        /// Uppercase hex with no separators, which matches BitConverter.ToString output once the
        /// dashes are removed.
        /// </summary>
        private const string PackageHash = "F6FEBEDB9B811B30E1301244A7C2CCC5DEA5EB0A0812D4B2628C43B25C12952C";
        private const string InstallerHash = "830BD91496D0192F19771A9DDBDB1A096EEE16FB88FF45954770A5BBDAEBC49A";
        /// <summary>
        /// Throws before touching the path if the executable check fails. The full path is resolved
        /// so the working directory becomes the client's own folder.
        /// </summary>
        internal static ProcessStartInfo BuildConnection(string clientPath)
        {
            if (!VoiceInstallation.IsClientExecutable(clientPath)) throw new InvalidOperationException("Установите TeamSpeak 3 или выберите его в настройках голосовой связи.");
            string path = Path.GetFullPath(clientPath);
            return new ProcessStartInfo(path, ServerLink) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = true };
        }
        internal static void Connect(string clientPath)
        {
            // The Process handle is disposed at once, so the client keeps running and nothing
            // waits for it. A Win32Exception is rewrapped with its native error code in the
            // message.
            try { using (Process.Start(BuildConnection(clientPath))) { } }
            catch (Win32Exception ex) { throw new InvalidOperationException("Не удалось открыть TeamSpeak (Windows " + ex.NativeErrorCode + "). " + ex.Message, ex); }
        }
        internal static void DownloadClient()
        {
            // With shell execute, the link is passed to whatever handler the system has registered
            // for it.
            ProcessStartInfo info = new ProcessStartInfo(ClientDownload);
            info.UseShellExecute = true;
            using (Process.Start(info)) { }
        }
        internal static bool IsOfficialPlugin(string file)
        {
            if (!File.Exists(file)) return false;
            using (var stream = File.OpenRead(file)) using (var hash = SHA256.Create())
            { return stream.Length == PackageBytes && BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") == PackageHash; }
        }
        internal static Task<string> GetOfficialPluginAsync()
        {
            // Runs on the thread pool because extraction and hashing block on file I/O.
            return Task.Run(delegate
            {
                string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synodex", "Launcher", "Downloads");
                string path = Path.Combine(cacheRoot, "TFAR-1.0.341");
                return PrepareOfficialPackage(path);
            });
        }
        internal static string PrepareOfficialPackage(string folder)
        {
            Directory.CreateDirectory(folder);
            string package = Path.Combine(folder, "task_force_radio.ts3_plugin");
            // An already verified package is reused, so repeated calls do no extraction.
            if (IsOfficialPlugin(package)) return package;
            // A unique temporary name opened with FileMode.CreateNew keeps concurrent extractions
            // from writing into the same file.
            string partial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
            try
            {
                using (Stream resource = typeof(VoiceActions).Assembly.GetManifestResourceStream("Synodex.TFAR.ts3_plugin"))
                {
                    if (resource == null) throw new InvalidOperationException("В этой копии лаунчера отсутствует пакет TFAR. Обновите лаунчер.");
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) resource.CopyTo(output);
                }
                // The extracted copy is verified before it replaces anything, so a bad resource
                // never overwrites a good package.
                if (!IsOfficialPlugin(partial)) throw new InvalidOperationException("Встроенный пакет TFAR повреждён. Загрузите лаунчер заново.");
                try { if (File.Exists(package)) File.Replace(partial, package, null); else File.Move(partial, package); }
                catch (IOException) { if (!IsOfficialPlugin(package)) throw; }
                return package;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        private static bool ClientRunningInSession()
        {
            int session;
            using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
            // Both process names are checked, and only processes in the current session count, so
            // a client run by another user does not block installation.
            bool found = false; string[] names = { "ts3client_win64", "ts3client_win32" };
            foreach (string name in names) foreach (Process process in Process.GetProcessesByName(name)) using (process)
            {
                // An InvalidOperationException is ignored, since it means the process exited while
                // being inspected. An access error counts as running, so installation is refused.
                try { if (process.SessionId == session && !process.HasExited) found = true; }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { found = true; }
            }
            return found;
        }
        internal static Task InstallPluginAsync(string clientPath, string package, string userPluginFolder)
        {
            return Task.Run(delegate
            {
                // All checks run before anything is launched: supported client, package present,
                // client closed, installer present, then both digests.
                if (!VoiceInstallation.SupportsClient(clientPath, VoiceInstallation.ReadClientVersion(clientPath))) throw new InvalidOperationException("Для этого плагина выберите TeamSpeak 3.6.2 x64.");
                if (!File.Exists(package)) throw new InvalidOperationException("Файл TFAR не найден. Выберите установку из лаунчера.");
                if (ClientRunningInSession()) throw new InvalidOperationException("Закройте TeamSpeak через значок в трее → «Выход» и повторите установку TFAR.");
                string folder = Path.GetDirectoryName(Path.GetFullPath(clientPath));
                string installer = Path.Combine(folder, "package_inst.exe");
                if (!File.Exists(installer)) throw new InvalidOperationException("В выбранной папке отсутствует установщик дополнений. Переустановите TeamSpeak 3.6.2 x64.");
                // Both files stay open with read-only sharing through hashing and the installer
                // run, so neither can be rewritten between the check and the install.
                using (FileStream fs = File.OpenRead(package), inst = File.OpenRead(installer))
                using (SHA256 hash = SHA256.Create())
                {
                    if (fs.Length != PackageBytes || BitConverter.ToString(hash.ComputeHash(fs)).Replace("-", "") != PackageHash) throw new InvalidOperationException("Выбранный файл отличается от TFAR 1.0.341. Используйте встроенный пакет лаунчера.");
                    if (BitConverter.ToString(hash.ComputeHash(inst)).Replace("-", "") != InstallerHash) throw new InvalidOperationException("Установщик дополнений отличается от версии TeamSpeak 3.6.2 x64. Переустановите клиент.");
                    // UseShellExecute must be false for EnvironmentVariables to apply. The package
                    // path is quoted so paths containing spaces reach the installer as one
                    // argument.
                    ProcessStartInfo info = new ProcessStartInfo(installer, GameInstallation.Quote(Path.GetFullPath(package))) { UseShellExecute = false, WorkingDirectory = folder };
                    // The config directory is the parent of the given plugin folder; for example,
                    // C:\cfg\plugins gives C:\cfg.
                    if (!string.IsNullOrWhiteSpace(userPluginFolder)) info.EnvironmentVariables["TS3_CONFIG_DIR"] = Path.GetDirectoryName(Path.GetFullPath(userPluginFolder));
                    using (Process process = Process.Start(info))
                    {
                        // Blocks the pool thread until the installer exits, and any nonzero exit
                        // code is reported as a failed installation.
                        process.WaitForExit();
                        if (process.ExitCode != 0) throw new InvalidOperationException("Установка TFAR не завершена. Откройте установщик ещё раз и подтвердите установку.");
                    }
                }
            });
        }
    }
}
