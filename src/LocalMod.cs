/*
 * Installs and maintains a mod folder beside the Arma 3 executable. Every file is checked for
 * length and SHA-256 against a signed file list, and the index file inside each folder records
 * which list that folder holds. EnsureAsync fetches the latest list through a two-endpoint CDN
 * route and hands it to Install. Install holds an exclusive lock file in the service folder and
 * first runs Recover to settle any interrupted swap. It then either verifies the current folder in
 * place or fills a per-version staging folder from hard links, local copies, legacy libraries or
 * downloads, and swaps it in with two directory moves. Retire and CleanStaging delete only files
 * named by a folder's own index, and CheckPath rejects reparse points on every path touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoVan {
internal static class LocalMod {
    internal const string FolderName="@Synodex Altis Life 1.0.1";
    /// <summary>
    /// Name of an earlier install folder; Recover renames it to FolderName when FolderName is
    /// missing, and Install reads it as a copy source.
    /// </summary>
    internal const string OldFolderName="@Synodex Altif Life 1.0.1";
    /// <summary>
    /// Read only by LegacyRoot, for the library map file and the default Mods folder.
    /// </summary>
    private static readonly string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Synodex");
    internal static readonly Uri Origin=new Uri("https://203.0.113.10/mod/");
    /// <summary>
    /// IndexName holds a folder's signed list bytes, WorkName is the service folder placed next to
    /// the mod folder in the game directory, and WorkMarker is the empty file that claims that
    /// folder.
    /// </summary>
    private const string IndexName=".synodex-index.txt", WorkName=".jalnovan", WorkMarker="managed-v1";
    /// <summary>
    /// The first argument is the new link and the second the existing file, so Install's call
    /// creates temp as a link to the installed file.
    /// </summary>
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool CreateHardLink(string target,string source,IntPtr reserved);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder path,ref int length);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    internal static string PathForGame(string gamePath) {
        if(String.IsNullOrWhiteSpace(gamePath)) return "";
        if(!Path.IsPathRooted(gamePath)) throw new IOException("Для Arma 3 требуется полный путь.");
        string game=Path.GetFullPath(gamePath).TrimEnd('\\');
        if(game.Length<4 || game.StartsWith("\\\\") || game.Split('\\').Any(p => p.Equals("workshop",StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Не удалось определить локальную папку Arma 3.");
        if(!File.Exists(Path.Combine(game,"arma3_x64.exe"))) return "";
        string path=Path.Combine(game,FolderName);
        CheckPath(path);
        return path;
    }
    /// <summary>
    /// When the mod folder is missing, recovery is attempted only if the service folder holds a
    /// parked "previous" tree plus its marker, or the old-name folder exists. An IOException during
    /// recovery is reported as "not installed" rather than thrown.
    /// </summary>
    internal static string FindInstalled(string gamePath) {
        string path=PathForGame(gamePath);
        if(path.Length==0) return "";
        if(!Directory.Exists(path)) {
            string work=Path.Combine(Path.GetDirectoryName(path),WorkName);
            bool recoverable=Directory.Exists(Path.Combine(work,"previous")) && File.Exists(Path.Combine(work,WorkMarker));
            if(!recoverable && !Directory.Exists(Path.Combine(gamePath,OldFolderName))) return "";
            try{
                InitWork(work);
                using(Lock(work)) Recover(work,path);
            }catch(IOException){
                return "";
            }
        }
        return Directory.Exists(path)?path:"";
    }
    /// <summary>
    /// Both named addons must exist and be non-empty; an unreadable file counts as missing.
    /// </summary>
    internal static bool HasMod(string path) {
        return !String.IsNullOrEmpty(path) && HasContent(Path.Combine(path,"addons","synodex_agent.pbo")) && HasContent(Path.Combine(path,"addons","RRp_Map.pbo"));
    }
    private static bool HasContent(string file) {
        try {
            FileInfo info=new FileInfo(file);
            return info.Exists && info.Length>0;
        }
        catch(IOException) { return false; }
        catch(UnauthorizedAccessException) { return false; }
        catch(System.Security.SecurityException) { return false; }
    }
    /// <summary>
    /// Accepts the old-name folder only if it is not itself a link, its addons path has no links,
    /// and it holds either both required addons or a readable index; otherwise returns null.
    /// </summary>
    private static string PreviousInstallation(string game) {
        string path=Path.Combine(game,OldFolderName);
        if(!Directory.Exists(path)) return null;
        if((FileAttributes.ReparsePoint & File.GetAttributes(path))!=0) return null;
        CheckPath(Path.Combine(path,"addons"));
        if(!HasMod(path) && ReadIndex(path)==null) return null;
        return path;
    }
    /// <summary>
    /// Goes through FindInstalled, so asking for the version can itself rename folders or restore
    /// an interrupted swap.
    /// </summary>
    internal static string VersionForGame(string gamePath) {
        string folder=FindInstalled(gamePath);
        if(folder.Length==0) return "";
        var manifest=ReadIndex(folder);
        return manifest==null?"":manifest.Version;
    }

    /// <summary>
    /// Returns null for a missing, oversized or unparseable index, but a link in the path still
    /// throws from CheckPath.
    /// </summary>
    private static ModManifest ReadIndex(string dir) {
        string indexPath=Path.Combine(dir,IndexName);
        CheckPath(indexPath);
        if(!File.Exists(indexPath)) return null;
        // Index files larger than ModManifest.MaxBytes (2 MiB) are ignored, matching the limit
        // used when fetching the remote list.
        if(new FileInfo(indexPath).Length>ModManifest.MaxBytes) return null;
        byte[] data=File.ReadAllBytes(indexPath);
        try { return ModManifest.Parse(data); }
        catch(InvalidDataException) { return null; }
        catch(FormatException) { return null; }
        catch(CryptographicException) { return null; }
        catch(DecoderFallbackException) { return null; }
    }
    internal static void CheckPath(string path) {
        for(string current=path; current!=null; current=Path.GetDirectoryName(current)) try {
            if((File.GetAttributes(current) & FileAttributes.ReparsePoint)!=0) throw new IOException("Ссылки в пути установки мода не поддерживаются: "+current);
        } catch(FileNotFoundException) {
        } catch(DirectoryNotFoundException) {
        }
    }
    /// <summary>
    /// A service folder without the marker is claimed only while empty; CreateNew makes a
    /// concurrent claim fail instead of sharing the folder.
    /// </summary>
    private static void InitWork(string work) {
        CheckPath(work);
        Directory.CreateDirectory(work);
        string marker=Path.Combine(work,WorkMarker);
        CheckPath(marker);
        // Only the launcher may claim a fresh service folder.
        if(!File.Exists(marker)) {
            if(Directory.EnumerateFileSystemEntries(work).Any()) throw new IOException("Служебная папка лаунчера занята посторонними файлами.");
            using(File.Open(marker,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {}
        }
    }
    /// <summary>
    /// FileShare.None means a second concurrent installer gets an IOException on open; the lock
    /// lasts until the caller disposes the stream.
    /// </summary>
    private static FileStream Lock(string work) {
        string path=Path.Combine(work,"install.lock");
        CheckPath(path);
        return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    }
    /// <summary>
    /// File.Replace needs an existing destination, and the null backup name means no backup copy is
    /// kept; a missing destination is filled by a plain move.
    /// </summary>
    internal static void Replace(string temp,string dest) {
        CheckPath(dest);
        if(File.Exists(dest)) File.Replace(temp,dest,null);
        else File.Move(temp,dest);
    }
    /// <summary>
    /// Writing to a unique temp file and then replacing means the index is never left half written.
    /// After a successful replace the temp is gone, so the finally delete only matters on failure.
    /// </summary>
    private static void WriteIndex(string dir,byte[] data) {
        string path=Path.Combine(dir,IndexName);
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            File.WriteAllBytes(temp,data);
            Replace(temp,path);
        } finally { File.Delete(temp); }
    }
    internal static Task<string> EnsureAsync(string gamePath,bool verifyAll,IProgress<ModProgress> progress,CancellationToken token) {
        // Runs on the thread pool; a null previousLibrary lets LegacyRoot read the saved library
        // map.
        return Task.Run<string>(delegate {
            token.ThrowIfCancellationRequested();
            if(progress!=null) progress.Report(ModProgress.Preparing("Получаем список файлов Synodex…"));
            ModCdnRoute route=NewRoute();
            return Install(ReadLatest(route,token),gamePath,verifyAll,progress,token,Origin,null,route);
        },token);
    }
    /// <summary>
    /// Compares the folder of each arma3 or arma3_x64 process image with gameDir; a successful
    /// query skips the fallback probe through continue, while CloseHandle still runs in finally.
    /// </summary>
    private static bool GameRunning(string gameDir) {
        bool running=false;
        // Access right that permits QueryFullProcessImageName.
        const uint limitedInformation=0x1000;
        foreach(string name in new[]{ "arma3", "arma3_x64" }) foreach(var process in Process.GetProcessesByName(name)) using(process) {
            IntPtr handle=OpenProcess(limitedInformation,false,process.Id);
            if(handle!=IntPtr.Zero) {
                try {
                    // Capacity in characters; on success size is overwritten with the returned
                    // length.
                    int size=32768;
                    StringBuilder path=new StringBuilder(size);
                    if(QueryFullProcessImageName(handle,0,path,ref size)) {
                        if(String.Equals(Path.GetDirectoryName(path.ToString()),gameDir,StringComparison.OrdinalIgnoreCase)) running=true;
                        continue;
                    }
                } finally { CloseHandle(handle); }
            }
            // If the process image cannot be queried, probe the game's own
            // executable; a denied exclusive open means it is still in use.
            string direct=Path.Combine(gameDir,name+".exe");
            // If the executable is absent there is nothing to probe, so this process is not
            // counted.
            if(!File.Exists(direct)) continue;
            try {
                using(File.Open(direct,FileMode.Open,FileAccess.Read,FileShare.None)) {}
            } catch(IOException) {
                running=true;
            } catch(UnauthorizedAccessException) {
                running=true;
            }
        }
        return running;
    }
    /// <summary>
    /// Full, case-insensitive paths of every listed file plus the index; for example "addons/x.pbo"
    /// in dir becomes dir\addons\x.pbo.
    /// </summary>
    private static HashSet<string> Expected(string dir,ModManifest manifest) {
        var set=new HashSet<string>(manifest.Files.Select(f => Path.Combine(dir,f.Path.Replace('/','\\'))),StringComparer.OrdinalIgnoreCase);
        set.Add(Path.Combine(dir,IndexName));
        return set;
    }
    /// <summary>
    /// Returns false on any unlisted file but keeps scanning, so a link deeper in the tree still
    /// throws. Empty subfolders and listed files that are missing do not make it false.
    /// </summary>
    private static bool ContainsOnly(string folder,HashSet<string> expected) {
        bool ok=true;
        foreach(string entry in Directory.EnumerateFileSystemEntries(folder)) {
            FileAttributes attributes=File.GetAttributes(entry);
            if((attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("В папке мода обнаружена ссылка: "+entry);
            if((attributes & FileAttributes.Directory)!=0) { if(!ContainsOnly(entry,expected)) ok=false; }
            else if(!expected.Contains(entry)) ok=false;
        }
        return ok;
    }
    /// <summary>
    /// Chooses previousLibrary, else the path stored in the map file, else Home\Mods. The root is
    /// accepted only if it is rooted, not UNC, outside steamapps and holds an empty stamp file, and
    /// any failure yields "".
    /// </summary>
    private static string LegacyRoot(string previousLibrary) {
        try {
            string mapPath=Path.Combine(Home,"Launcher","mod-library.txt");
            CheckPath(mapPath);
            string value=previousLibrary??(File.Exists(mapPath)?File.ReadAllText(mapPath).Trim():Path.Combine(Home,"Mods"));
            if(!Path.IsPathRooted(value)) return "";
            string root=Path.GetFullPath(value);
            if(root.StartsWith("\\\\") || root.Split('\\').Any(p => p.Equals("steamapps",StringComparison.OrdinalIgnoreCase))) return "";
            string stamp=Path.Combine(root,".synodex-local-mod-v1");
            CheckPath(stamp);
            if(File.Exists(stamp) && new FileInfo(stamp).Length==0) return root;
        } catch(IOException) {
        } catch(UnauthorizedAccessException) {
        } catch(ArgumentException) {
        } catch(NotSupportedException) {
        }
        return "";
    }
    /// <summary>
    /// Lazy iterator, so the CheckPath and file reads below run during Install's enumeration, not
    /// at the call. It yields the release for the latest version first, then the one named in
    /// current.txt if that name differs and passes ValidVersion.
    /// </summary>
    private static IEnumerable<string> LegacyPacks(string root,string latest) {
        if(root.Length==0) yield break;
        string releases=Path.Combine(root,"releases");
        yield return Path.Combine(releases,latest,"@SynodexReborn");
        string currentPath=Path.Combine(root,"current.txt");
        CheckPath(currentPath);
        if(File.Exists(currentPath) && new FileInfo(currentPath).Length<=128) {
            string current=File.ReadAllText(currentPath).Trim();
            if(current!=latest && ModManifest.ValidVersion(current)) yield return Path.Combine(releases,current,"@SynodexReborn");
        }
    }
    /// <summary>
    /// Copies a leftover partial download named &lt;hash&gt;.gz.part into the parts folder only
    /// when none is there and the source is no larger than size + 1% + 1 MiB. For a
    /// 100,000,000-byte file that limit is 102,048,576 bytes.
    /// </summary>
    private static void ResumeLegacyPart(string root,string parts,ModFile file) {
        if(root.Length==0) return;
        string name=file.Hash+".gz.part";
        string source=Path.Combine(root,".parts",name);
        string destination=Path.Combine(parts,name);
        CheckPath(source);
        CheckPath(destination);
        if(!File.Exists(destination) && File.Exists(source) && new FileInfo(source).Length<=file.Size+file.Size/100+1048576) File.Copy(source,destination);
    }
    internal static string Install(ModManifest manifest,string gamePath,bool verifyAll,IProgress<ModProgress> progress,CancellationToken token,Uri origin,string previousLibrary=null,ModCdnRoute route=null) {
        string client=PathForGame(gamePath);
        if(client.Length==0) throw new IOException("Сначала найдите установленную Arma 3.");
        // The service folder sits beside the mod folder in the game directory, so directory moves
        // between them stay on one volume.
        string work=Path.Combine(Path.GetDirectoryName(client),WorkName);
        InitWork(work);
        // Everything from recovery to the final swap runs under the lock.
        using(FileStream installLock=Lock(work)) {
            Recover(work,client);
            ModManifest active=ReadIndex(client);
            // Same version already indexed: its signed bytes must equal the remote list, since a
            // released version may not change content.
            bool reconcileOnly=active!=null && active.Version==manifest.Version;
            if(reconcileOnly && !active.Signed.SequenceEqual(manifest.Signed)) throw new InvalidDataException("На CDN изменился состав уже выпущенной версии.");
            bool clientExists=Directory.Exists(client);
            bool cleanClient=clientExists && ContainsOnly(client,Expected(client,manifest));
            var tracker=new ModProgressTracker(progress,manifest.Size);
            // Fast path: the folder has no unlisted files and either already holds this version or
            // has no index at all, so it can be accepted in place.
            if(cleanClient && (reconcileOnly || active==null)) {
                // With true, files below are checked only for existence and length; hashing
                // happens with verifyAll or for an unindexed folder.
                tracker.BeginScan(reconcileOnly && !verifyAll);
                bool complete=true;
                foreach(ModFile file in manifest.Files) {
                    token.ThrowIfCancellationRequested();
                    string path=Path.Combine(client,file.Path.Replace('/','\\'));
                    tracker.BeginFile(file);
                    if(!File.Exists(path) || new FileInfo(path).Length!=file.Size ||
                       ((verifyAll || !reconcileOnly) && !Matches(path,file,token,tracker.VerifyBytes))) {
                        complete=false;
                        break;
                    }
                    tracker.FileReady();
                }
                if(complete) {
                    token.ThrowIfCancellationRequested();
                    // The index is written only when none existed; in reconcile mode it is already
                    // byte-identical.
                    if(!reconcileOnly) WriteIndex(client,manifest.Signed);
                    // Any leftover staging folders are settled through CleanStaging even when
                    // nothing new had to be staged.
                    CleanStaging(work,manifest);
                    tracker.Completed();
                    return client;
                }
                // The scan failed at some file, so staging starts with a fresh tracker.
                tracker=new ModProgressTracker(progress,manifest.Size);
            }

            // One staging folder per version; it survives across runs, so files already staged and
            // matching are kept on the next attempt.
            string pending=Path.Combine(work,"pending-"+manifest.Version);
            string parts=Path.Combine(work,"parts");
            CheckPath(pending); CheckPath(parts);
            Directory.CreateDirectory(pending); Directory.CreateDirectory(parts);
            // A new staging folder must be empty before its index is written, and an existing one
            // must hold the identical signed list and only listed files.
            ModManifest stagedManifest=ReadIndex(pending);
            if(stagedManifest==null) {
                if(Directory.EnumerateFileSystemEntries(pending).Any()) throw new IOException("Папка подготовки мода занята посторонними файлами.");
                WriteIndex(pending,manifest.Signed);
            } else if(!stagedManifest.Signed.SequenceEqual(manifest.Signed) || !ContainsOnly(pending,Expected(pending,manifest))) {
                throw new InvalidDataException("Содержимое папки подготовки не соответствует подписанному списку.");
            }
            // Only an installed tree that matches its own list exactly may donate hard links.
            bool activeClean=active!=null && ContainsOnly(client,Expected(client,active));
            string legacyRoot=LegacyRoot(previousLibrary);
            // Copy sources in order: old-name folder, legacy release for this version, then the
            // legacy current release. A null or missing entry is dropped by Directory.Exists.
            string[] sources=new[]{ PreviousInstallation(Path.GetDirectoryName(client)) }.Concat(LegacyPacks(legacyRoot,manifest.Version)).Where(Directory.Exists).ToArray();
            bool routeSelected=false;
            foreach(ModFile file in manifest.Files) {
                token.ThrowIfCancellationRequested();
                tracker.BeginFile(file);
                string relative=file.Path.Replace('/','\\');
                string staged=Path.Combine(pending,relative);
                if(!Matches(staged,file,token,tracker.VerifyBytes)) {
                    // The temp is named by hash in the parts folder and deleted first to drop
                    // leftovers; the finally removes it on failure, and after Replace it no longer
                    // exists.
                    string temp=Path.Combine(parts,file.Hash+".new");
                    CheckPath(temp);
                    File.Delete(temp);
                    try {
                        bool copied=false;
                        if(clientExists) {
                            string local=Path.Combine(client,relative);
                            CheckPath(local);
                            // Hard-link only while the active tree matches its own
                            // signed list exactly and the file hashes clean.
                            if(activeClean && Matches(local,file,token,tracker.VerifyBytes)) copied=CreateHardLink(temp,local,IntPtr.Zero);
                            // When linking is not allowed or fails, the installed file is copied
                            // and hashed instead, so a damaged local file is never staged.
                            if(!copied) copied=CopyVerified(local,temp,file,token,tracker.VerifyBytes);
                        }
                        foreach(string root in sources) {
                            if(copied) break;
                            string source=Path.Combine(root,relative);
                            CheckPath(source);
                            copied=CopyVerified(source,temp,file,token,tracker.VerifyBytes);
                        }
                        if(!copied) {
                            // The CDN is chosen lazily, once per install, so an install served
                            // wholly from local copies never probes either endpoint.
                            if(route!=null && !routeSelected) {
                                tracker.Stage("Выбираем быстрый CDN…");
                                SelectDownloadCdn(route,manifest,token);
                                routeSelected=true;
                            }
                            ResumeLegacyPart(legacyRoot,parts,file);
                            // Without a route the given origin is used directly; with one,
                            // route.Run supplies the endpoint.
                            if(route==null) ModDownload.Get(origin,parts,temp,file,token,tracker);
                            else route.Run(token,(Uri endpoint) => { ModDownload.Get(endpoint,parts,temp,file,token,tracker); return true; });
                        }
                        // Nested list paths need their parent folders in the staging tree.
                        Directory.CreateDirectory(Path.GetDirectoryName(staged));
                        Replace(temp,staged);
                    } finally { File.Delete(temp); }
                }
                tracker.FileReady();
            }

            token.ThrowIfCancellationRequested();
            tracker.Stage("Устанавливаем проверенный мод…");
            // Checked only when an existing folder must be moved aside.
            if(clientExists && GameRunning(Path.GetDirectoryName(client))) throw new IOException("Закройте Arma 3, чтобы завершить установку мода.");
            string previous=Path.Combine(work,"previous");
            // If the process stops between these two moves, the parked tree is restored by Recover
            // on the next run.
            if(clientExists) Directory.Move(client,previous);
            try { Directory.Move(pending,client); }
            catch { if(clientExists && !Directory.Exists(client)) Directory.Move(previous,client); throw; }
            // Deletes only the files the old tree's own index names, or keeps the whole tree as
            // saved-<guid> if it holds anything else.
            Retire(previous,work);
            CleanStaging(work,manifest);
            tracker.Completed();
            return client;
        }
    }
    /// <summary>
    /// Renames the old-name folder when the mod folder is missing, refusing while the game runs. A
    /// parked "previous" tree is then moved back if the mod folder is still missing, retired if the
    /// mod folder has an index, and otherwise left untouched with an error.
    /// </summary>
    private static void Recover(string work,string active) {
        if(!Directory.Exists(active)) {
            string game=Path.GetDirectoryName(active);
            string previous=PreviousInstallation(game);
            if(File.Exists(active)) throw new IOException("Путь папки мода занят файлом: "+active);
            if(previous!=null) {
                if(GameRunning(game)) throw new IOException("Закройте Arma 3, чтобы переименовать папку мода.");
                Directory.Move(previous,active);
            }
        }
        string parked=Path.Combine(work,"previous");
        CheckPath(parked);
        if(!Directory.Exists(parked)) return;
        if(!Directory.Exists(active)) Directory.Move(parked,active);
        else if(ReadIndex(active)!=null) Retire(parked,work);
        else throw new IOException("Обнаружены две папки мода после прерванной замены. Сохраните их перед продолжением.");
    }
    /// <summary>
    /// Subfolders are deleted deepest first, since a longer path sorts before its parent, and
    /// Delete with false fails on anything left over. A tree without a valid index, or with extra
    /// files, is moved aside intact.
    /// </summary>
    private static void Retire(string previous,string work) {
        if(!Directory.Exists(previous)) return;
        ModManifest old=ReadIndex(previous);
        if(old==null || !ContainsOnly(previous,Expected(previous,old))) {
            Directory.Move(previous,Path.Combine(work,"saved-"+Guid.NewGuid().ToString("N")));
            return;
        }
        foreach(ModFile file in old.Files) {
            string path=Path.Combine(previous,file.Path.Replace('/','\\'));
            CheckPath(path);
            if(File.Exists(path)) File.Delete(path);
        }
        foreach(string dir in Directory.GetDirectories(previous,"*",SearchOption.AllDirectories).OrderByDescending(d => d.Length)) Directory.Delete(dir,false);
        File.Delete(Path.Combine(previous,IndexName));
        Directory.Delete(previous,false);
    }
    /// <summary>
    /// Retires each staging folder whose index version matches its own name, and deletes part files
    /// whose hashes the active list does not use. A folder that fails is skipped so the rest are
    /// still processed.
    /// </summary>
    private static void CleanStaging(string work,ModManifest active) {
        var activeHashes=new HashSet<string>(active.Files.Select(f => f.Hash));
        foreach(string staging in Directory.GetDirectories(work,"pending-*")) try {
            CheckPath(staging);
            ModManifest old=ReadIndex(staging);
            if(old==null || Path.GetFileName(staging)!="pending-"+old.Version) continue;
            Retire(staging,work);
            foreach(ModFile file in old.Files.Where(f => !activeHashes.Contains(f.Hash))) {
                string part=Path.Combine(work,"parts",file.Hash+".gz.part");
                CheckPath(part);
                if(File.Exists(part)) File.Delete(part);
            }
        } catch(IOException) {
        } catch(UnauthorizedAccessException) {
        }
    }
    /// <summary>
    /// Length is checked before hashing; Stream.Null discards the copy that Verify writes.
    /// </summary>
    internal static bool Matches(string path,ModFile file,CancellationToken token,Action<long> onBytes=null) {
        if(!File.Exists(path) || new FileInfo(path).Length!=file.Size) return false;
        using(FileStream stream=File.OpenRead(path)) return Verify(stream,Stream.Null,file,token,onBytes);
    }
    /// <summary>
    /// File.Create overwrites any existing temp; a copy that fails verification is deleted before
    /// returning.
    /// </summary>
    private static bool CopyVerified(string path,string temp,ModFile file,CancellationToken token,Action<long> onBytes) {
        if(!File.Exists(path) || new FileInfo(path).Length!=file.Size) return false;
        bool ok;
        using(FileStream input=File.OpenRead(path)) using(FileStream output=File.Create(temp)) ok=Verify(input,output,file,token,onBytes);
        if(!ok) File.Delete(temp);
        return ok;
    }
    /// <summary>
    /// Output receives bytes before the hash is known, so callers must discard it on false. Reading
    /// stops as soon as the total exceeds the expected size, and onBytes(0) is reported first.
    /// </summary>
    internal static bool Verify(Stream input,Stream output,ModFile file,CancellationToken token,Action<long> onBytes=null) {
        using(SHA256 sha=SHA256.Create()) {
            byte[] buffer=new byte[128*1024];
            long total=0;
            if(onBytes!=null) onBytes(0);
            int read;
            while((read=input.Read(buffer,0,buffer.Length))!=0) {
                token.ThrowIfCancellationRequested();
                total+=read;
                if(total>file.Size) return false;
                sha.TransformBlock(buffer,0,read,buffer,0);
                output.Write(buffer,0,read);
                if(onBytes!=null) onBytes(read);
            }
            sha.TransformFinalBlock(buffer,0,0);
            // The hex digest is compared without regard to case, so upper- or lower-case hashes in
            // the list both match.
            return total==file.Size && BitConverter.ToString(sha.Hash).Replace("-","").Equals(file.Hash,StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Origin is passed first, followed by the second endpoint.
    /// </summary>
    private static ModCdnRoute NewRoute() {
        return new ModCdnRoute(Origin,new Uri("https://203.0.113.11/mod/"));
    }
    private static ModManifest ReadLatest(ModCdnRoute route,CancellationToken token) {
        // route.Run supplies the endpoint that ReadManifest fetches from.
        return route.Run(token,(Uri origin) => ReadManifest(origin,token));
    }
    private static ModManifest ReadManifest(Uri origin,CancellationToken token) {
        token.ThrowIfCancellationRequested();
        using(var content=new MemoryStream()) {
            // With a base ending in "/mod/", this resolves to ".../mod/latest.txt"; the download
            // is capped at ModManifest.MaxBytes.
            LauncherUpdate.Fetch(new Uri(origin,"latest.txt"),content,ModManifest.MaxBytes,false,null,false,token);
            token.ThrowIfCancellationRequested();
            return ModManifest.Parse(content.ToArray());
        }
    }
    internal static Task<string> CheckVersionAsync(string gamePath,CancellationToken token) {
        return Task.Run<string>(delegate {
            // Uses DescribeVersion, which calls PathForGame rather than FindInstalled and so moves
            // no folders.
            return DescribeVersion(ReadLatest(NewRoute(),token),gamePath);
        },token);
    }
    /// <summary>
    /// Cases in order: not installed, installed without a readable index, different version, same
    /// version with a different signed list, and up to date.
    /// </summary>
    internal static string DescribeVersion(ModManifest remote,string gamePath) {
        string path=PathForGame(gamePath);
        if(path.Length==0 || !Directory.Exists(path)) return "Мод ещё не установлен. На CDN доступна версия " + remote.Version + ".";
        ModManifest local=ReadIndex(path);
        if(local==null) return "Найдена локальная папка мода. На CDN версия " + remote.Version + ". Запустите проверку файлов.";
        if(remote.Version!=local.Version) return "Доступно обновление до " + remote.Version + ". Установлена версия " + local.Version + ".";
        if(!local.Signed.SequenceEqual(remote.Signed)) return "Локальный список файлов отличается от CDN. Запустите проверку файлов.";
        return "Установлена актуальная версия мода " + local.Version + ".";
    }
    internal static Task<double> MeasureSpeedAsync(CancellationToken token) {
        return Task.Run<double>(delegate {
            ModCdnRoute route=NewRoute();
            ModManifest latest=ReadLatest(route,token);
            // A result of zero or less is treated as failure.
            double speed=SelectDownloadCdn(route,latest,token);
            if(speed<=0) throw new IOException("Оба CDN недоступны для проверки скорости.");
            return speed;
        },token);
    }
    private static double SelectDownloadCdn(ModCdnRoute route,ModManifest manifest,CancellationToken token) {
        // The largest file's compressed object is the sample; First throws when the list is empty.
        ModFile file=manifest.Files.OrderByDescending(f => f.Size).First();
        string path="objects/"+file.Hash+".gz";
        return route.SelectFastest(token,(Uri origin) => MeasureRange(new Uri(origin,path),token));
    }
    /// <summary>
    /// Returns megabits per second from timing the first part of the object. For example, 3,000,000
    /// bytes read in 3 s gives 3e6 × 8 / 3 / 1e6 = 8.
    /// </summary>
    internal static double MeasureRange(Uri url,CancellationToken token) {
        token.ThrowIfCancellationRequested();
        var request=(HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect=false;
        // The compressed object itself is measured; do not decode it here.
        request.AutomaticDecompression=DecompressionMethods.None;
        request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        request.Timeout=4000; request.ReadWriteTimeout=4000;
        // Requests bytes 0 to 4,194,303, the first 4 MiB.
        request.AddRange(0,4*1024*1024-1);
        // Cancelling aborts the request, and the catches below turn the resulting error into a
        // cancellation.
        using(token.Register(request.Abort)) try {
            Stopwatch timer=Stopwatch.StartNew();
            using(var response=(HttpWebResponse)request.GetResponse())
            {
                if(response.StatusCode!=HttpStatusCode.PartialContent || response.ContentLength<=0 || response.ContentLength>4*1024*1024)
                    throw new InvalidDataException("CDN вернул неожиданный ответ на тест скорости.");
                string range=response.Headers[HttpResponseHeader.ContentRange] ?? "";
                string prefix="bytes 0-"+(response.ContentLength-1).ToString(CultureInfo.InvariantCulture)+"/";
                long total;
                // For a 4,194,304-byte reply the header must start "bytes 0-4194303/" followed by
                // a plain total no smaller than that length; NumberStyles.None rejects signs,
                // spaces and "*".
                if(!range.StartsWith(prefix,StringComparison.Ordinal) || !Int64.TryParse(range.Substring(prefix.Length),NumberStyles.None,CultureInfo.InvariantCulture,out total) || total<response.ContentLength)
                    throw new InvalidDataException("Не удалось проверить размер тестовой загрузки.");

                byte[] buffer=new byte[64*1024]; long read=0;
                // Stop after three seconds instead of downloading the whole
                // fixed-size sample on slow connections.
                using(Stream stream=response.GetResponseStream())
                    while(read<response.ContentLength) {
                        token.ThrowIfCancellationRequested();
                        // Never asks for more than the bytes still declared.
                        int size=stream.Read(buffer,0,(int)Math.Min(buffer.Length,response.ContentLength-read));
                        if(size==0) throw new EndOfStreamException("Тестовая загрузка прервалась.");
                        read+=size;
                        if(timer.Elapsed.TotalSeconds>=3) break;
                    }
                timer.Stop();
                // Math.Max keeps a near-zero elapsed time from dividing by zero.
                return read*8.0/Math.Max(0.000001,timer.Elapsed.TotalSeconds)/1000000.0;
            }
        } catch(WebException) {
            token.ThrowIfCancellationRequested();
            throw;
        } catch(IOException) {
            token.ThrowIfCancellationRequested();
            throw;
        }
    }
}
}
