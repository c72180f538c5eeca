/*
 * Fetches an XML manifest of installable modules, downloads and signature-checks the ones not
 * installed for the current user, and launches the default module's executable. Load reads the
 * manifest from ManifestUri, checks the registry for each module and picks the first default one
 * as CurrentModule. DownloadFiles then fetches the missing modules into DownloadPath and records
 * their executables, and Run starts CurrentModule.ExeFile. StartApp chains these three steps and
 * reports through callbacks. The Modules list is both the shared state and its lock, and
 * per-process lock files in DownloadPath keep one process from deleting files another still uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DeploymentTool.Utilities.Security.WinTrust;
using Microsoft.Win32;

namespace DeploymentTool.Utilities
{
    public class ConfigAppLoader
    {
        /// <summary>
        /// Locks Modules like Load and DownloadFiles do, so a read waits for a running parse or
        /// download instead of seeing a half-built list; the lock is reentrant, which lets Load set
        /// this while it already holds it.
        /// </summary>
        internal AppModule CurrentModule
        {
            get
            {
                lock (Modules)
                {
                    return _CurrentModule;
                }
            }
            set
            {
                lock (Modules)
                {
                    _CurrentModule = value;
                }
            }
        }

        /// <summary>
        /// Must be an absolute URI, because ManifestUri and Run both pass it to the Uri
        /// constructor.
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Returns a resource identifier that corresponds to the manifest file.
        /// </summary>
        public Uri ManifestUri
        {
            get
            {
                Uri uri = new Uri(BaseUrl);

                // Splitting on both '?' and '&' finds the first query part that starts with
                // SecurePort; its value after '=' becomes the HTTPS port, or null when there is no
                // '='.
                string param = uri.Query.Split('&', '?').FirstOrDefault(e => e.StartsWith("SecurePort"));
                string securePort = param?.Split('=').ElementAtOrDefault(1);

                string url = BaseUrl;

                if ((securePort != null) && (url.StartsWith("http:")))
                {
                    // Replace https schema + http port param for https://host:securePort/
                    url = url.Replace(param, "");

                    int start = url.IndexOf("/", "https://".Length);

                    url = "https://" + uri.Host + ":" + securePort + url.Substring(start);
                }
                else
                {
                    // Replace https schema
                    url = BaseUrl.Replace("http://", "https://");
                }

                int pathEnd = url.Contains("?") ? url.IndexOf("?", StringComparison.Ordinal) : url.Length;
                if (!url.Substring(0, pathEnd).EndsWith("/"))
                {
                    url = url.Insert(pathEnd, "/");
                }

                if (url.Contains("?"))
                {
                    return new Uri(url.Insert(url.IndexOf("?", StringComparison.Ordinal), "Manifest.xml"));
                }

                return new Uri(url + "Manifest.xml");
            }
        }

        public bool IsLoaded { get; protected set; } = false;
        public bool IsDownloaded { get; protected set; } = false;
        /// <summary>
        /// True when any manifest module, not only CurrentModule, failed the registry check; Run
        /// refuses to start until a successful DownloadFiles clears it.
        /// </summary>
        public bool RequiresDownloaded { get; protected set; } = false;

        /// <summary>
        /// Holds the status of the last Load that failed with an HTTP error response, such as 401.
        /// It starts as 0, which names no HttpStatusCode member, and later loads do not reset it.
        /// </summary>
        public HttpStatusCode DownloadStatusCode { get; private set; } = 0;
        public NetworkCredential Credential { private get; set; }

        #region Modules management
        internal List<AppModule> Modules { get; } = new List<AppModule>();

        public string DownloadPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                                         , "ZensaLix"
                                                         , "Temp");

        private AppModule _CurrentModule = null;

        private object LoadingTaskLock = new object();
        private Task<bool> LoadingTask = null;

        private object DownloadingTaskLock = new object();
        private Task<bool> DownloadingTask = null;
        #endregion

        /// <summary>
        /// The task result is true only when the manifest parsed, a default module exists and that
        /// module lists at least one file; any exception, including the timeout, yields false.
        /// </summary>
        public Task<bool> Load()
        {
            lock (LoadingTaskLock)
            {
                // A task that is queued or running is reused.
                if (LoadingTask?.IsCompleted == false)
                {
                    return LoadingTask;
                }

                IsLoaded = false;

                LoadingTask = Task.Run(() =>
                {
                    try
                    {
                        // The whole parse runs under the Modules lock, so CurrentModule and
                        // DownloadFiles never see a list that is only partly filled. Each load
                        // replaces the modules of the last one.
                        lock (Modules) // Lock Manifest modules to add Files in a thread safe way.
                        {
                            Modules.Clear();
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ManifestUri);
                            if (Credential != null)
                            {
                                request.Credentials = Credential;
                            }

                            WebResponse response = null;
                            // The 5-second limit covers both the request and reading the body:
                            // when it expires, the registered callback aborts the request, the
                            // pending call throws and the catch returns false.
                            CancellationTokenSource cancelToken = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            var doAbortRequest = cancelToken.Token.Register(() =>
                            {
                                request.Abort();
                            });
                            using (cancelToken)
                            using (doAbortRequest)
                            using (response = request.GetResponse())
                            using (Stream stream = response.GetResponseStream())
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                // Expects a ConfigTools root holding module elements, each with a
                                // files element of file elements. A missing root, files element or
                                // required attribute, or a default value other than true or false,
                                // throws and fails the load.
                                foreach (XElement e in XDocument.Parse(sr.ReadToEnd()).Element("ConfigTools").Elements("module"))
                                {
                                    // InstallerPrefix is matched against registry key names. It
                                    // comes from the prefix attribute, else from one fixed mapping
                                    // for a single module name, else from the full name;
                                    // MinimalVersion falls back to version.
                                    AppModule mod = new AppModule()
                                    {
                                        InstallerName = e.Attribute("name").Value,
                                        InstallerPrefix = e.Attribute("prefix")?.Value ?? (e.Attribute("name").Value == "CrsCommandConfig_6_0_0" ? "CrsCommandConfig" : e.Attribute("name").Value),
                                        Version = e.Attribute("version").Value,
                                        Build = e.Attribute("build").Value,
                                        MinimalVersion = e.Attribute("minimalVersion")?.Value ?? e.Attribute("version").Value,
                                        RunOnceFile = e.Attribute("runOnceFile")?.Value,
                                        IsDefault = bool.Parse(e.Attribute("default").Value)
                                    };

                                    mod.Files.Clear();
                                    foreach (XElement f in e.Element("files").Elements("file"))
                                    {
                                        mod.Files.Add(new AppFile(f.Attribute("name").Value, f.Attribute("version").Value, new Uri(request.RequestUri, f.Attribute("url").Value)));
                                    }

                                    CheckExeAlreadyInstalled(mod);

                                    Modules.Add(mod);

                                    IsLoaded = true;
                                }
                            }

                            RequiresDownloaded = Modules.Any(e => !e.IsAlreadyInstalled);

                            CurrentModule = Modules.FirstOrDefault(e => e.IsDefault);

                            if (CurrentModule == null)
                            {
                                return false;
                            }

                            return CurrentModule.Files.Any();
                        }
                    }
                    catch (Exception e)
                    {
                        if (e is WebException && ((e as WebException).Response is HttpWebResponse))
                        {
                            DownloadStatusCode = ((e as WebException).Response as HttpWebResponse).StatusCode;
                        }
                        return false;
                    }
                });
                return LoadingTask;
            }
        }

        /// <summary>
        /// The task result is false when an uninstalled module has no .exe file, a file name
        /// resolves outside DownloadPath, a transfer throws or the executable fails CheckFile;
        /// files fetched before the failure stay on disk. Called before a successful Load, it finds
        /// no modules and returns true.
        /// </summary>
        public Task<bool> DownloadFiles()
        {
            lock (DownloadingTaskLock)
            {
                if (DownloadingTask?.IsCompleted == false)
                {
                    return DownloadingTask;
                }

                IsDownloaded = false;

                DownloadingTask = Task.Run(() =>
                {
                    // Taken before the Modules lock. When no other live process holds a lock file,
                    // this first empties DownloadPath, so earlier files are gone before new ones
                    // are written.
                    ManageDownloadLock(true);
                    try
                    {
                        lock (Modules)
                        {
                            foreach (AppModule module in Modules)
                            {
                                if (!module.IsAlreadyInstalled)
                                {
                                    // The first file ending in .exe, in any letter case, is the
                                    // executable; every file, the executable included, is
                                    // downloaded below.
                                    AppFile mainFile = module.Files.FirstOrDefault(e => e.FileName.ToLower().EndsWith(".exe"));
                                    if (mainFile == null)
                                    {
                                        // No executable file for this module
                                        return false;
                                    }

                                    string mainFilePath = GetDownloadFilePath(mainFile.FileName);
                                    if (mainFilePath == null)
                                    {
                                        return false;
                                    }

                                    foreach (AppFile file in module.Files)
                                    {
                                        string filePath = GetDownloadFilePath(file.FileName);
                                        if (filePath == null)
                                        {
                                            return false;
                                        }

                                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(file.FileUrl.AbsoluteUri);
                                        if (Credential != null)
                                        {
                                            request.Credentials = Credential;
                                        }
                                        request.Timeout = int.MaxValue;

                                        using (WebResponse response = request.GetResponse())
                                        using (Stream stream = response.GetResponseStream())
                                        using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                                        {
                                            byte[] buffer = new byte[4096];
                                            int read;

                                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                            {
                                                fileStream.Write(buffer, 0, read);
                                            }
                                        }
                                    }

                                    if (!CheckFile(mainFilePath)) // Verify file authenticity
                                    {
                                        return false;
                                    }

                                    module.ExeFile = mainFilePath;
                                }
                            }

                            // IsDownloaded is true only when something was fetched; clearing
                            // RequiresDownloaded is what lets Run proceed.
                            IsDownloaded = RequiresDownloaded;
                            RequiresDownloaded = false;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
                return DownloadingTask;
            }
        }

        /// <summary>
        /// Lock files are named file.lock. followed by the process id. When no other lock file
        /// names a running process, every file in DownloadPath is deleted, and with getLock false
        /// the folder is deleted too; with getLock true this process's lock file is then created.
        /// All exceptions are swallowed.
        /// </summary>
        public void ManageDownloadLock(bool getLock)
        {
            string lockFile = Path.Combine(DownloadPath, "file.lock." + Process.GetCurrentProcess().Id);

            try
            {
                if (!Directory.Exists(DownloadPath))
                {
                    Directory.CreateDirectory(DownloadPath);
                }

                // Check existing lock file
                bool running = false;
                foreach (var file in Directory.GetFiles(DownloadPath).Where(e => (e != lockFile) && Path.GetFileName(e).StartsWith("file.lock.")))
                {
                    int pid;
                    // A suffix that is not an integer is ignored. GetProcessById throws
                    // ArgumentException for an id with no running process, so a lock left by an
                    // exited process does not count.
                    if (int.TryParse(Path.GetFileName(file).Remove(0, "file.lock.".Length), out pid))
                    {
                        try
                        {
                            if (Process.GetProcessById(pid) != null)
                            {
                                running = true;
                            }
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }

                // Erase files if no other running process uses them
                if (!running)
                {
                    // When another live lock exists, nothing is deleted, this process's own lock
                    // file included; a later call by any process removes it once this process has
                    // exited.
                    string[] files = Directory.GetFiles(DownloadPath);
                    foreach (var file in files)
                    {
                        // This also deletes this process's own lock file, and it is recreated
                        // below when getLock is true. A file in use stays.
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                        }
                    }

                    // Directory.Delete without the recursive flag throws when a file survived the
                    // loop above, and the outer catch then leaves the folder in place.
                    if (!getLock)
                    {
                        Directory.Delete(DownloadPath);
                    }
                }

                if (getLock)
                {
                    // Lock files
                    using (var file = File.Create(lockFile)) { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns a full path inside DownloadPath, or null when fileName escapes it. GetFullPath
        /// resolves '..' and Path.Combine lets a rooted name replace the base, so ..\setup.exe and
        /// C:\setup.exe both give null. The trailing separator keeps a sibling folder such as Temp2
        /// from passing the prefix test for Temp.
        /// </summary>
        private string GetDownloadFilePath(string fileName)
        {
            string basePath = Path.GetFullPath(DownloadPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));

            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

        /// <summary>
        /// Both conditions are required: a valid embedded Authenticode signature, and a certificate
        /// whose subject's common name is the company name. An unsigned file makes X509Certificate2
        /// throw, and DownloadFiles catches that as a failure.
        /// </summary>
        private bool CheckFile(string filename)
        {
            bool isValidSignature = WinTrust.VerifyEmbeddedSignature(filename);

            var x509 = new X509Certificate2(filename);
            bool isSignerValid = x509.GetNameInfo(X509NameType.SimpleName, false) == "ZensaLix Corporation";

            return isValidSignature && isSignerValid;
        }

        /// <summary>
        /// Searches the current user's Uninstall key, not the machine-wide one, for entries whose
        /// names start with InstallerPrefix, compared case-sensitively. The first entry whose first
        /// .exe satisfies MinimalVersion &lt;= FullVersion &lt;= installed ProductVersion sets
        /// IsAlreadyInstalled and ExeFile.
        /// </summary>
        private void CheckExeAlreadyInstalled(AppModule mod)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (key == null)
                {
                    return;
                }

                foreach (var subKeyName in key.GetSubKeyNames().Where(e => e.StartsWith(mod.InstallerPrefix)))
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        object installLocation = subKey.GetValue("InstallLocation");
                        if (installLocation == null)
                        {
                            continue;
                        }

                        string path = installLocation.ToString();
                        // Takes the first .exe found in the install folder, in whatever order the
                        // file system enumerates them; an entry whose folder is gone or holds no
                        // .exe is skipped.
                        string file = !Directory.Exists(path) ? null : Directory.EnumerateFiles(path)
                                               .FirstOrDefault(e => e.ToLower().EndsWith(".exe"));

                        string exePath = file == null ? null : Path.Combine(path, file);

                        if (!File.Exists(exePath))
                        {
                            continue;
                        }

                        // Example: FullVersion 2.1.5 with MinimalVersion 2.0 counts as installed
                        // for ProductVersion 2.1.7 but not for 2.1.3, and in that case the scan
                        // moves on. System.Version ranks missing parts lower, so 2.1.5 is below
                        // 2.1.5.0. A non-numeric manifest version makes new Version throw once an
                        // entry reaches the comparison, which fails Load.
                        string version = FileVersionInfo.GetVersionInfo(exePath).ProductVersion;

                        // Check MinimalVersion
                        object minimalVersionObj = subKey.GetValue("MinimalVersion");
                        // Without a MinimalVersion value the check becomes an exact match:
                        // installed 2.1.5 accepts only FullVersion 2.1.5.
                        string minimalVersion = minimalVersionObj != null ? minimalVersionObj.ToString() : version;

                        // An installed version that is missing or not numeric counts as not installed.
                        mod.IsAlreadyInstalled = Version.TryParse(minimalVersion, out Version minimal) && Version.TryParse(version, out Version installed)
                            && minimal <= new Version(mod.FullVersion) && new Version(mod.FullVersion) <= installed;

                        // Already verified on install (checksum checked and executed)
                        if (mod.IsAlreadyInstalled)
                        {
                            mod.ExeFile = exePath;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false while IsLoaded is false, RequiresDownloaded is set or CurrentModule has no
        /// ExeFile; otherwise it returns true as soon as the launch task is queued. After the
        /// process exits and a one-second wait, that task releases this process's download lock.
        /// </summary>
        public bool Run(string args = "")
        {
            if (!IsLoaded || RequiresDownloaded || (CurrentModule?.ExeFile == null))
            {
                return false;
            }

            Uri uri = new Uri(BaseUrl);

            args = (args ?? "");
            if (args != "")
            {
                args += " ";
            }
            args += "Scheme=" + uri.Scheme;
            args += " ";
            args += "Host=" + uri.Host + ":" + uri.Port.ToString();

            // The same argument string is written to the run-once file after environment variables
            // in its path are expanded; a failed write does not stop the launch.
            if ((CurrentModule.RunOnceFile ?? "") != "")
            {
                try
                {
                    File.WriteAllText(Environment.ExpandEnvironmentVariables(CurrentModule.RunOnceFile), args);
                }
                catch (Exception)
                { }
            }

            Task.Run(async () =>
            {
                using (Process proc = Process.Start(CurrentModule.ExeFile, args))
                {
                    proc.WaitForExit();
                }

                // Ensure it doesn't delete files while download confirmation screen is showing times out
                await Task.Delay(TimeSpan.FromSeconds(1));

                // Release downloads lock files
                ManageDownloadLock(false);
            });

            return true;
        }

        /// <summary>
        /// Chains Load, DownloadFiles and Run on a background task and returns at once. The
        /// download callbacks fire only when something must be fetched, and exactly one of
        /// okCallback or failureCallback ends the run. Callbacks run from task continuations, so a
        /// UI caller must marshal back to its own thread.
        /// </summary>
        public void StartApp(string runArgs, Action beginDownloadCallback, Action endDownloadCallback, Action okCallback, Action failureCallback)
        {
            bool res = false;
            Task.Run(() =>
            {
                Load().ContinueWith(loading =>
                {
                    if (loading.Result)
                    {
                        // Read before DownloadFiles runs, because a successful download clears
                        // RequiresDownloaded and the end callback would otherwise be skipped.
                        bool download = RequiresDownloaded;
                        if (download)
                        {
                            beginDownloadCallback?.Invoke();
                        }

                        DownloadFiles().ContinueWith(downloading =>
                        {
                            if (download)
                            {
                                endDownloadCallback?.Invoke();
                            }

                            if (downloading.Result)
                            {
                                res = Run(runArgs);
                            }
                        }).Wait();
                    }
                }).Wait();
            }).ContinueWith(running =>
            {
                // This continuation runs even when the chain faulted, since no options are given;
                // res then stays false, so an exception in Run or in a download callback ends in
                // failureCallback.
                if (!res)
                {
                    failureCallback?.Invoke();
                }
                else
                {
                    okCallback?.Invoke();
                }
            });
        }

        #region Inner Classes
        internal class AppModule
        {
            public string InstallerName { get; set; }
            public string InstallerPrefix { get; set; }
            public string Version { get; set; }
            public string Build { get; set; }
            /// <summary>
            /// Joins Version and Build, so 2.1 and 5 give 2.1.5, which the registry check parses
            /// with System.Version.
            /// </summary>
            public string FullVersion { get { return Version + "." + Build; } }
            public string MinimalVersion { get; set; }
            public List<AppFile> Files { get; } = new List<AppFile>();

            public bool IsDefault { get; set; }

            public string RunOnceFile { get; set; } = null;
            public string ExeFile { get; set; } = null;
            public bool IsAlreadyInstalled { get; set; } = false;
        }

        public class AppFile
        {
            public string FileName { get; protected set; }
            public string FileVersion { get; protected set; }
            public Uri FileUrl { get; protected set; }

            public AppFile(string name, string version, Uri url)
            {
                FileName = name;
                FileVersion = version;
                FileUrl = url;
            }
        }
        #endregion
    }
}
