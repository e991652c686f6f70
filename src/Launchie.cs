/*
 * Drives a self-update cycle: it reads a versions list from a base URL and finds the target
 * version mapped to the running version. It can then fetch release notes and the archive size,
 * download patch.zip into a numbered folder under the hidden __patch directory, and extract it
 * there. Finally it writes an embedded platform-specific updater to disk and launches it with this
 * process's executable path and id. Each network or file step has a blocking form and an async
 * form that runs the same private _Threaded method on a new thread, leaving results in fields,
 * while the downloaded and extracted flags gate Extract. The done handler is one-shot, since each
 * step clears it before calling it, so the caller registers it again before each step in the order
 * Check, Download, Extract, Finish. Exceptions inside the steps go to the registered handlers
 * rather than to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;

using Launchie.Exceptions;
using Launchie.HTTP;

using SharpCompress;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;

using Directory = System.IO.Directory;
using File = System.IO.File;
using IOException = System.IO.IOException;

using System.Runtime.InteropServices;

namespace Launchie
{
    public sealed partial class Launchie
    {
        // Fields

        private static readonly string AUTO_UPDATE_PATH = "__patch";
        /// <summary>
        /// Appended to only in debug mode, relative to the current working directory, with a
        /// timestamp and the full exception text per entry.
        /// </summary>
        private const string ERROR_LOG_PATH = "crafty_error.txt";

        // URLs
        private string versions_url;
        /// <summary>
        /// Matched against the first column of versions.txt, and also the first half of the
        /// current_available folder name used for release notes and the patch archive.
        /// </summary>
        private string current_version;
        /// <summary>
        /// Set by the last versions.txt line whose first field equals current_version; stays null
        /// when no line matches.
        /// </summary>
        private string available_version;
        /// <summary>
        /// Filled by _ThreadedDownloadReleaseNotes; null until that step succeeds once.
        /// </summary>
        private string release_notes;

        // Missc
        private string path_char;

        /// <summary>
        /// Path of the running executable as found by getExecName; Finish passes it to the updater,
        /// trimming it to the .app bundle on Darwin.
        /// </summary>
        private string launcher_exec;

        // Events
        private OnProgress onprogress_handler;
        /// <summary>
        /// Shared by every step and cleared just before it is invoked, so each registration fires
        /// at most once.
        /// </summary>
        private OnDone ondone_handler;
        private OnTimeout ontimeout_handler;
        /// <summary>
        /// Also receives the stored Java check result at the moment it is registered, see
        /// setOnError.
        /// </summary>
        private OnError onerror_handler;

        // Request headers
        private WebHeaderCollection headers;

        // Config
        private int available = -1;
        /// <summary>
        /// Never below -1; it is copied to each request's Timeout, where WebRequest treats -1 as no
        /// timeout.
        /// </summary>
        private int timeout = -1;

        // Java check result
        private int java_status = -2;

        // Debug
        private bool debug;

        // Auto updater caching
        private double progress = 0;
        /// <summary>
        /// Patch size in bytes from the Content-Length header; -1 means unknown or not fetched yet,
        /// which also turns off progress reporting during Download.
        /// </summary>
        private double size = -1;
        /// <summary>
        /// Set only after a complete download; Extract does nothing until it is true.
        /// </summary>
        private bool downloaded = false;
        /// <summary>
        /// Set at the start of an extraction so one downloaded archive is extracted once;
        /// setCurrentVersion clears it.
        /// </summary>
        private bool extracted = false;
        /// <summary>
        /// 0 = not probed yet, -1 = WebRequest works, 1 = WebRequest threw NotSupportedException so
        /// the library's Request class is used instead.
        /// </summary>
        private int offline = 0;
        /// <summary>
        /// Passed to the updater as its fifth argument and, on Windows, makes the updater start
        /// with the runas verb.
        /// </summary>
        private bool forceAdmin;

        // Constructors

        /// <summary>
        /// Launchie updater engine
        /// </summary>
        /// <param name="url">Version file URL</param>
        /// <param name="currentVersion">Version of the updated software</param>
        public Launchie(string url, string currentVersion)
            : this(url, currentVersion, false, false) { }

        /// <summary>
        /// Launchie updater engine
        /// </summary>
        /// <param name="url">Version file URL</param>
        /// <param name="currentVersion">Version of the updated software</param>
        /// <param name="debug">Debug mode</param>
        public Launchie(string url, string currentVersion, bool debug)
            : this(url, currentVersion, debug, false) { }

        /// <summary>
        /// Launchie updater engine
        /// </summary>
        /// <param name="url">Version file URL</param>
        /// <param name="currentVersion">Version of the updated software</param>
        /// <param name="debug">Debug mode</param>
        /// <param name="forceAdmin">Enable / disable admin requesting</param>
        public Launchie(string url, string currentVersion, bool debug, bool forceAdmin)
        {
            this.debug = debug;
            this.forceAdmin = forceAdmin;

            // Unix gets '/', everything else '\\'; this separator is used when joining local paths
            // and the archive URL.
            this.path_char = (this.isMac()) ? "/" : "\\";

            this.available = -1;

            this.current_version = currentVersion;

            // Resolved once here; on Unix this spawns ps, so construction itself launches a
            // process.
            this.launcher_exec = this.getExecName();
            
            this.versions_url = url;
            this.headers = new WebHeaderCollection();

            // Runs before any step so leftovers from an earlier run are removed; an IO failure
            // here is not caught and propagates out of the constructor.
            this.cleanAutoUpdate();
            // The result is only stored at this point; it is reported when setOnError is called,
            // because no error handler exists yet.
            this.checkJava();
        }

        // Event handlers

        public void setOnProgress(OnProgress handler)
        {
            // Receives percentages from Download, DownloadSize and Extract, called on the thread
            // that runs that step, which for async calls is a new thread.
            this.onprogress_handler = handler;
        }

        public void setOnDone(OnDone handler)
        {
            // Each step takes and clears this handler when it finishes, so register it again
            // before every step whose completion should be reported.
            this.ondone_handler = handler;
        }

        public void setOnTimeout(OnTimeout handler)
        {
            // Called instead of the error handler for WebException timeouts; without it, timeouts
            // reach the error handler like any other failure.
            this.ontimeout_handler = handler;
        }

        public void setOnError(OnError handler)
        {
            this.onerror_handler = handler;

            // java_status codes: -2 = no Java found or the probe threw, -1 = version below 1.7, 0
            // = acceptable or not needed. The report happens here and repeats on every call to
            // setOnError.
            if (this.java_status == -2)
                this.onerror_handler(new MissingJavaException());
            else if (this.java_status == -1)
                this.onerror_handler(new InsufficientJavaVersionException());
        }

        // Properties

        public int Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                // Negative values collapse to -1, e.g. -5 becomes -1, while 0 is kept as is.
                this.timeout = Math.Max(-1, value);
            }
        }

        // Functions

        public double getProgress()
        {
            // Percentage 0 to 100 of the running download or extraction; both reset it to 0 after
            // reporting 100.
            return this.progress;
        }

        public void setCurrentVersion(string current_version)
        {
            this.current_version = current_version;
            // Lets Extract run again for the new version; downloaded, available and
            // available_version are kept.
            this.extracted = false;
        }

        public double getSize()
        {
            // Fetches synchronously on first use; if that fetch fails the value stays -1 and the
            // next call tries again.
            if (this.size == -1)
            {
                this.DownloadSize();
            }

            return this.size;
        }

        public string getAvailableVersion()
        {
            return this.available_version;
        }

        public string getReleaseNotes()
        {
            return this.release_notes;
        }

        // Private functions

        private void checkJava()
        {
            // Only Unix systems that are not Darwin need the check, because only there Finish runs
            // the updater through Java; all other systems are marked as acceptable.
            if (!this.isMac() || this.isOSX())
            {
                this.java_status = 0;

                return;
            }

            // Stays 0 if the version line cannot be parsed, which ends as status 0 (accepted).
            int result_version = 0;

            string java_exec = "";
            try
            {
                // Determing JVM bin directory

                java_exec = this.getJavaBin();

                // An empty path jumps to the empty catch below, leaving java_status at its initial
                // -2.
                if (java_exec.Length == 0)
                    throw new Exception();

                // Determing JVM version

                ProcessStartInfo procinfo = new ProcessStartInfo(java_exec, "-version");
                
                procinfo.RedirectStandardOutput = true;
                procinfo.RedirectStandardError = true;
                procinfo.UseShellExecute = false;
                procinfo.CreateNoWindow = true;

                Process proc = new Process();

                proc.StartInfo = procinfo;
                proc.Start();

                // java -version writes to standard error; only the first line is read, e.g. java
                // version "1.8.0_202".
                string result = proc.StandardError.ReadLine();

                proc.WaitForExit();

                // Determining if JVM version is at least 1.7

                Match m = Regex.Match(result, "\"(.*?)\"");

                // The regex takes the first quoted token, and the comparison is between strings,
                // not numbers: "1.6.0_45" sorts before "1.7" giving -1, while "1.8.0_202" sorts
                // after it.
                if (m.Success)
                {
                    string version = m.Groups[1].ToString();

                    if (version.CompareTo("1.7") == -1)
                        result_version = -1;
                    else
                        result_version = 1;
                }

                if (result_version == -1)
                    this.java_status = -1;
                else
                    this.java_status = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Probes by fully reading google.com through WebRequest. Only NotSupportedException is
        /// caught, so any other failure propagates to the calling step, leaves offline at 0 and the
        /// probe runs again next time.
        /// </summary>
        private void checkOffline()
        {
            if (this.offline == 0)
            {
                try
                {
                    WebRequest request = WebRequest.Create(new Uri("http://google.com"));

                    StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());

                    while (!reader.EndOfStream)
                        reader.ReadLine();

                    reader.Close();

                    // Cached, so later steps skip the probe for the lifetime of this instance.
                    this.offline = -1;
                }
                catch (NotSupportedException)
                {
                    this.offline = 1;
                }
            }
        }

        private string getExecName()
        {
            string exec_name = "";

            if (this.isMac())
            {
                // ps prints a COMM header line and then the command of the given process id; the
                // header is read and dropped, and the second line is kept.
                ProcessStartInfo procinfo = new ProcessStartInfo("/bin/ps", "-o comm -p " + Process.GetCurrentProcess().Id);

                procinfo.RedirectStandardOutput = true;
                procinfo.RedirectStandardError = true;
                procinfo.UseShellExecute = false;
                procinfo.CreateNoWindow = true;
            
                Process proc = new Process();

                proc.StartInfo = procinfo;
                proc.Start();

                proc.StandardOutput.ReadLine();
                exec_name = proc.StandardOutput.ReadLine();

                proc.WaitForExit();
            }
            else
            {
                // Element 0 of the command line is the program path as the process was started.
                exec_name = Environment.GetCommandLineArgs()[0];
            }

            return exec_name;
        }

        /// <summary>
        /// True for any PlatformID.Unix, which on Mono includes Darwin; isOSX tells the two apart.
        /// </summary>
        private bool isMac()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Treats every platform other than Unix, Xbox and MacOSX as Windows; it only selects the
        /// path comparison mode in resolveEntryPath.
        /// </summary>
        private bool isWindows()
        {
            return Environment.OSVersion.Platform != PlatformID.Unix && Environment.OSVersion.Platform != PlatformID.Xbox && Environment.OSVersion.Platform != PlatformID.MacOSX;
        }

        /// <summary>
        /// Bound from the C library; callers reach isOSX only after isMac is true, so Windows never
        /// loads it.
        /// </summary>
        [DllImport("libc", EntryPoint = "uname")]
        static extern int uname(IntPtr buf);

        private bool isOSX()
        {
            // The first field uname fills is the system's name
            IntPtr buf = Marshal.AllocHGlobal(8192);
            // uname fills the struct at buf, whose first field is the NUL-terminated system name,
            // so PtrToStringAnsi reads only that name; a nonzero return yields false.
            try
            {
                return uname(buf) == 0 && Marshal.PtrToStringAnsi(buf) == "Darwin";
            }
            finally
            {
                // Freed in finally so the unmanaged buffer is released even when the native call
                // throws.
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0; neither stream is closed here, so callers
        /// close both.
        /// </summary>
        private void copyStream(Stream input, Stream output)
        {
            byte[] bytes = new byte[16384];

            int n;
            while ((n = input.Read(bytes, 0, bytes.Length)) > 0)
            {
                output.Write(bytes, 0, n);
            }
        }

        /// <summary>
        /// Maps an archive entry name to an absolute path inside baseDir, or throws IOException
        /// when the name resolves anywhere else.
        /// </summary>
        private string resolveEntryPath(DirectoryInfo baseDir, string entryPath)
        {
            string root = System.IO.Path.GetFullPath(baseDir.FullName);
            string separator = System.IO.Path.DirectorySeparatorChar.ToString();
            // The trailing separator keeps a sibling such as __patch/10 from passing as inside
            // __patch/1.
            if (!root.EndsWith(separator))
                root += separator;

            // Entry separators are rewritten to the local one before GetFullPath collapses . and
            // .. segments; e.g. base /app/__patch/0 with entry ../../etc/x resolves to /app/etc/x.
            string full = System.IO.Path.GetFullPath(baseDir.FullName + this.path_char + entryPath.Replace(this.path_char == "/" ? "\\" : "/", this.path_char != "/" ? "\\" : "/"));

            StringComparison comparison = this.isWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Continuing the example, /app/etc/x does not start with /app/__patch/0/ so it throws;
            // the second test accepts an entry resolving to the base folder itself. Case is
            // ignored only on Windows.
            if (!full.StartsWith(root, comparison) && !string.Equals(full + separator, root, comparison))
                throw new IOException("Archive entry is outside of the extraction folder: " + entryPath);

            return full;
        }

        /// <summary>
        /// Timeouts go to the timeout handler when one is set; everything else is logged in debug
        /// mode and passed to the error handler, and with no error handler the exception is
        /// dropped.
        /// </summary>
        private void _async_err(Exception e)
        {
            if (e is WebException && ((WebException)e).Status == WebExceptionStatus.Timeout && this.ontimeout_handler != null)
            {
                this.ontimeout_handler();
            }
            else
            {
                if (this.debug)
                    File.AppendAllText(ERROR_LOG_PATH, "[" + DateTime.Now.ToString() + "] " + e.ToString() + "\n\n");

                if (this.onerror_handler != null)
                    this.onerror_handler(e);
            }
        }

        #region Checking new available versions

        ///<summary>
        /// Check for the latest compatible version
        ///</summary>
        public int Check()
        {
            return this.Check(false, false);
        }

        /// <summary>
        /// The async form returns 0 at once and leaves the outcome in available (1 = update found,
        /// 0 = none, -1 = not checked or failed); the blocking form returns that field.
        /// </summary>
        public int Check(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedCheck));

                // A background thread does not keep the process alive after the foreground threads
                // end.
                thread.IsBackground = background;
                thread.Start();

                return 0;
            }
            else
            {
                this._ThreadedCheck();

                return this.available;
            }
        }

        private void _ThreadedCheck()
        {
            // A previous check with either result skips the fetch; only -1 fetches. On this path
            // the done handler is not called.
            if (this.available != -1)
            {
                return;
            }

            this.ForceCheck();
        }

        ///<summary>
        /// Force new version checking even if already done before
        ///</summary>
        public int ForceCheck()
        {
            return this.ForceCheck(false, false);
        }

        /// <summary>
        /// Same as Check but always fetches, overwriting available and possibly available_version.
        /// </summary>
        public int ForceCheck(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedForceCheck));

                thread.IsBackground = background;
                thread.Start();

                return 0;
            }
            else
            {
                this._ThreadedForceCheck();

                return this.available;
            }
        }

        private void _ThreadedForceCheck()
        {
            string content;

            // Set before the fetch, so a Check made during the request sees a value other than -1
            // and skips fetching; a failure resets it to -1 below.
            this.available = 0;
            try
            {
                content = "";

                this.checkOffline();

                // Both branches read all of versions.txt under versions_url with the shared
                // headers and timeout; they differ only in the HTTP client used.
                if (this.offline != 1)
                {
                    // Use .Net library

                    WebRequest requestVersions = WebRequest.Create(new Uri(this.versions_url + "/versions.txt"));

                    requestVersions.Headers = this.headers;
                    requestVersions.Timeout = this.timeout;

                    StreamReader readerVersions = new StreamReader(requestVersions.GetResponse().GetResponseStream());

                    content = readerVersions.ReadToEnd();
                    readerVersions.Close();
                }
                else
                {
                    // Use Launchie library

                    Request requestVersions = new Request(this.versions_url + "/versions.txt");

                    requestVersions.Headers = this.headers;
                    requestVersions.Timeout = this.timeout;

                    StreamReader readerVersions = new StreamReader(requestVersions.GetResponse().ResponseStream);

                    content = readerVersions.ReadToEnd();
                    readerVersions.Close();
                }
                
                // Splitting on both \n and \r makes CRLF yield empty entries, which are skipped. A
                // line must be two fields split by one space or tab: "1.0 1.2" maps 1.0 to 1.2,
                // while "1.0  1.2" with two spaces gives three fields and is ignored.
                foreach (string line in content.Split(new char[] { '\n', '\r' }))
                {
                    if (line.Length <= 0)
                        continue;

                    string[] data = line.Split(new char[] { ' ', '\t' });

                    if (data.Length != 2)
                        continue;

                    // There is no break, so when several lines match, the last one wins; with no
                    // matching line available stays 0.
                    if (data[0] == current_version ) {
                        this.available_version = data[1];

                        this.available = 1;
                    }
                }


                if (this.ondone_handler != null)
                {
                    // Cleared before the call so a handler that registers the next step's handler
                    // does not have it wiped afterwards.
                    OnDone handler = this.ondone_handler;
                    this.ondone_handler = null;

                    handler();
                }
            }
            catch (ThreadAbortException) { /* Thread stopped */ }
            catch (Exception e)
            {
                this._async_err(e);

                // Reset so the next Check fetches again; available_version may still hold a value
                // from an earlier success.
                this.available = -1;
            }
        }

        #endregion

        #region Downloading and parsing the version release notes

        /// <summary>
        /// Returns the fetched notes, or after a failure whatever release_notes held before, which
        /// is null if it was never fetched.
        /// </summary>
        public string DownloadReleaseNotes()
        {
            this.DownloadReleaseNotes(false, false);

            return this.release_notes;
        }

        public string DownloadReleaseNotes(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedDownloadReleaseNotes));
                thread.IsBackground = background;
                thread.Start();

                // The async form always returns an empty string; read getReleaseNotes once the
                // done handler fires.
                return "";
            }
            else
            {
                this._ThreadedDownloadReleaseNotes();

                return this.release_notes;
            }
        }

        private void _ThreadedDownloadReleaseNotes()
        {
            try
            {
                this.checkOffline();

                // The notes live at versions_url/current_available/release_notes.txt, e.g.
                // .../1.0_1.2/release_notes.txt, so Check must set available_version first, or the
                // folder name ends in an underscore.
                if (this.offline != 1)
                {

                    // Use .Net library

                    WebRequest requestNotes = WebRequest.Create(new Uri(this.versions_url + "/" + this.current_version + "_" + this.available_version + "/release_notes.txt"));

                    requestNotes.Headers = this.headers;
                    requestNotes.Timeout = this.timeout;

                    StreamReader readerNotes = new StreamReader(requestNotes.GetResponse().GetResponseStream());

                    this.release_notes = readerNotes.ReadToEnd();
                    readerNotes.Close();
                }
                else
                {

                    // Use Launchie library

                    Request requestNotes = new Request(this.versions_url + "/" + this.current_version + "_" + this.available_version + "/release_notes.txt");

                    requestNotes.Headers = this.headers;
                    requestNotes.Timeout = this.timeout;

                    StreamReader readerNotes = new StreamReader(requestNotes.GetResponse().ResponseStream);

                    this.release_notes = readerNotes.ReadToEnd();
                    readerNotes.Close();

                }
                

                if (this.ondone_handler != null)
                {
                    OnDone handler = this.ondone_handler;
                    this.ondone_handler = null;

                    handler();
                }
            }
            catch (ThreadAbortException) { /* Thread stopped */ }
            catch (Exception e)
            {
                this._async_err(e);
            }
        }

        #endregion

        #region Downloading the new version archive

        public void Download()
        {
            this.Download(false, false);
        }

        /// <summary>
        /// No return value; completion is signalled through the done handler and the downloaded
        /// flag.
        /// </summary>
        public void Download(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedDownload));
                thread.IsBackground = background;
                thread.Start();
            }
            else
            {
                this._ThreadedDownload();
            }
        }

        private void _ThreadedDownload()
        {
            try
            {
                // The size is fetched first so per-chunk progress can be computed; if it stays
                // unknown, no progress is reported while downloading.
                if (this.size == -1)
                {
                    this.DownloadSize();
                }

                Stream stream = null;

                this.checkOffline();

                // Same current_available folder as the release notes, file patch.zip.
                if (this.offline != 1)
                {

                    // Use .Net library

                    WebRequest requestArchive = WebRequest.Create(new Uri(this.versions_url + this.path_char + this.current_version + "_" + this.available_version + this.path_char + "patch.zip"));

                    requestArchive.Headers = this.headers;
                    requestArchive.Timeout = this.timeout;

                    stream = requestArchive.GetResponse().GetResponseStream();

                }
                else
                {

                    // Use Launchie library

                    Request requestArchive = new Request(this.versions_url + this.path_char + this.current_version + "_" + this.available_version + this.path_char + "patch.zip");

                    requestArchive.Headers = this.headers;
                    requestArchive.Timeout = this.timeout;

                    stream = requestArchive.GetResponse().ResponseStream;

                }
                

                long length_done = 0;

                // One shared hidden __patch folder holds one numbered subfolder per download.
                DirectoryInfo patchDir = new DirectoryInfo(AUTO_UPDATE_PATH);
                patchDir.Create();
                patchDir.Attributes |= FileAttributes.Hidden;

                // Busy-waits, re-reading the folder state on each pass, until the created folder
                // is visible.
                while (!patchDir.Exists)
                    patchDir.Refresh();

                // Picks the first unused number: with folders 0 and 1 present, the download goes
                // to __patch/2, which Extract later finds as the folder holding patch.zip alone.
                int n = 0;
                DirectoryInfo tempDir;

                while ((tempDir = new DirectoryInfo(patchDir.FullName + this.path_char + n)).Exists) n++;

                tempDir.Create();

                while (!tempDir.Exists)
                    tempDir.Refresh();

                // FileShare.None keeps others from opening the zip while it is written; the using
                // blocks close both streams even when the copy throws.
                using (stream)
                using (Stream output = File.Open(tempDir.FullName + this.path_char + "patch.zip", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    int read;
                    byte[] bytes = new byte[16384];

                    while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
                    {
                        output.Write(bytes, 0, read);

                        if (this.size > 0)
                        {
                            length_done += read;

                            // size is a double, so the result is a fractional percentage, e.g.
                            // 4096 of 16384 bytes gives 25.
                            this.progress = length_done * 100 / this.size;

                            if (this.onprogress_handler != null)
                                this.onprogress_handler(this.progress);
                        }
                    }

                    output.Close();
                }
                stream.Close();

               

                // Reports 100 once the stream ends, even if the last per-chunk value was below it.
                if (this.size > 0)
                {
                    this.progress = 100;

                    if (this.onprogress_handler != null)
                        this.onprogress_handler(this.progress);
                }

                // Marks the archive ready for Extract; progress returns to 0 for the next step.
                this.downloaded = true;
                this.progress = 0;

                if (this.ondone_handler != null)
                {
                    OnDone handler = this.ondone_handler;
                    this.ondone_handler = null;

                    handler();
                }
            }
            catch (ThreadAbortException) { /* Thread stopped */ }
            catch (Exception e)
            {
                this._async_err(e);
            }
        }

        /// <summary>
        /// Blocking form returning the size in bytes, or -1 when the header is missing or the
        /// request failed.
        /// </summary>
        public double DownloadSize()
        {
            this.DownloadSize(false, false);

            return this.size;
        }

        public double DownloadSize(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedDownloadSize));
                thread.IsBackground = background;
                thread.Start();

                // Returns 0 at once; getSize would fetch synchronously again while the value is
                // still -1.
                return 0;
            }
            else
            {
                this._ThreadedDownloadSize();

                return this.size;
            }
        }

        private void _ThreadedDownloadSize()
        {
            try
            {
                string content_length = "";

                this.checkOffline();

                Request requestArchive;
                Response responseArchive;
                

                if (this.offline != 1)
                {
                    // Use .Net library

                    Uri link = new Uri(this.versions_url + this.path_char + this.current_version + "_" + this.available_version + this.path_char + "patch.zip");
                    WebRequest requestSize = WebRequest.Create(link);
                    requestSize.Timeout = this.timeout;
                    requestSize.Headers = this.headers;
                    // HEAD fetches only the headers, so the archive itself is not transferred
                    // here.
                    requestSize.Method = "HEAD";

                    WebResponse response = requestSize.GetResponse();

                    content_length = response.Headers.Get("Content-Length");
                    response.Close();

                }
                else
                {

                    // Use Launchie library

                    requestArchive = new Request(this.versions_url + this.path_char + this.current_version + "_" + this.available_version + this.path_char + "patch.zip");

                    requestArchive.Timeout = this.timeout;
                    requestArchive.Headers = this.headers;

                    responseArchive = requestArchive.GetResponse();

                    content_length = responseArchive.Headers.Get("Content-Length");
                    requestArchive.Close();

                }

                // TryParse writes straight into size; a missing header gives a null string, which
                // fails, so size becomes -1 and 100 is reported at once.
                if (!double.TryParse(content_length, out this.size))
                {
                    this.size = -1;
                    this.progress = 100;
                    if (this.onprogress_handler != null)
                        this.onprogress_handler(this.progress);
                }
                
            }
            catch (ThreadAbortException) { /* Thread stopped */ }
            catch (Exception e)
            {
                this._async_err(e);

                // Marks the size unknown so getSize or Download try again.
                this.size = -1;
            }
        }

        #endregion

        #region Extracting auto-update content

        public void Extract()
        {
            this.Extract(false, false);
        }

        public void Extract(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedExtract));
                thread.IsBackground = background;
                thread.Start();
            }
            else
            {
                this._ThreadedExtract();
            }
        }

        private void _ThreadedExtract()
        {
            // Runs only after a completed download and once per archive; otherwise it returns
            // without calling any handler.
            if (this.downloaded && !this.extracted)
            {
                // Set before the work, so a failed extraction is not retried until
                // setCurrentVersion clears the flag.
                this.extracted = true;

                int total = 0;
                int n = 0;

                try
                {
                    var patchDir = new DirectoryInfo(AUTO_UPDATE_PATH);

                    var subDirs = patchDir.GetDirectories();

                    DirectoryInfo tempDir = null;


                    // Takes the first numbered folder whose only file, searched recursively, is
                    // patch.zip; extracted folders hold other files and no zip. With no match
                    // tempDir stays null and the open below throws into the error handler.
                    foreach (DirectoryInfo dir in subDirs)
                    {
                        FileInfo zip = new FileInfo(dir.FullName + this.path_char + "patch.zip");
                        if (zip.Exists && dir.GetFiles("*", SearchOption.AllDirectories).LongLength == 1L)
                        {
                            tempDir = dir;
                            break;
                        }
                    }

                    var archive = ArchiveFactory.Open(tempDir.FullName + this.path_char + "patch.zip") as ZipArchive;

                    // The first pass counts file entries so progress is a share of files: with 4
                    // files, each one adds 25.
                    foreach (var entry in archive.Entries)
                    {
                        if (!entry.IsDirectory)
                            total += 1;
                    }

                    foreach (var entry in archive.Entries)
                    {
                        var p = entry.Key;
                        if (!entry.IsDirectory)
                        {
                            var unzippedFileSize = entry.Size;
                            // Files land next to patch.zip in the same numbered folder;
                            // resolveEntryPath throws for names leading outside it, which ends the
                            // whole extraction.
                            var destinationFile = new FileInfo(this.resolveEntryPath(tempDir, p));
                            Directory.CreateDirectory(destinationFile.Directory.FullName);
                            var destinationFileStream = destinationFile.Open(FileMode.Create);
                            var entryStream = entry.OpenEntryStream();
                            // Copies at most the entry's declared size in chunks of up to 16 KB,
                            // stopping early if the entry stream ends; e.g. 20000 bytes reads
                            // 16384 then 3616.
                            for (long sizeDone = 0; sizeDone < unzippedFileSize;)
                            {
                                var bytes = new byte[Math.Min(16384, unzippedFileSize - sizeDone)];
                                var byteLength = entryStream.Read(bytes, 0, bytes.Length);
                                if (byteLength <= 0)
                                    break;
                                destinationFileStream.Write(bytes, 0, byteLength);
                                sizeDone += byteLength;
                            }
                            destinationFileStream.Close();
                            entryStream.Close();

                            n++;

                            this.progress = ((double)n) * 100 / total;

                            if (this.onprogress_handler != null)
                                this.onprogress_handler(this.progress);
                        }
                        else
                        {
                            Directory.CreateDirectory(this.resolveEntryPath(tempDir, p));
                        }
                    }

                    // Disposing first releases the archive's hold on the zip file so the delete
                    // below can succeed.
                    archive.Dispose();
                    archive = null;

                    // Removing the zip leaves only extracted files in the folder, so later Extract
                    // calls skip it.
                    new FileInfo(tempDir.FullName + this.path_char + "patch.zip").Delete();

                    this.progress = 100;

                    if (this.onprogress_handler != null)
                        this.onprogress_handler(this.progress);

                    // Reset after the final 100 so the next step starts from 0.
                    this.progress = 0;
                    

                    if (this.ondone_handler != null)
                    {
                        OnDone handler = this.ondone_handler;
                        this.ondone_handler = null;

                        handler();
                    }
                }
                catch (ThreadAbortException) { /* Thread stopped */ }
                catch (Exception e)
                {
                    this._async_err(e);
                }
            }
        }

        #endregion

        #region Launching the updater

        public void Finish()
        {
            this.Finish(false, false);
        }

        public void Finish(bool async, bool background)
        {
            if (async)
            {
                Thread thread = new Thread(new ThreadStart(this._ThreadedFinish));
                thread.IsBackground = background;
                thread.Start();
            }
            else
            {
                this._ThreadedFinish();
            }
        }

        private void _ThreadedFinish()
        {
            try
            {
                // Updater arguments: a fixed tag, the launcher path, this process id, then debug
                // and forceAdmin as 0 or 1.
                string[] args = { "CraftY", this.launcher_exec, Process.GetCurrentProcess().Id.ToString(), (this.debug ? 1 : 0).ToString(), (this.forceAdmin ? 1 : 0).ToString() };

                if (this.isMac())
                {
                    if (this.isOSX())
                    {
                        this.extractUpdaterBinary();

                        // Trims to the bundle, e.g. /Applications/My Game.app/Contents/MacOS/run
                        // becomes /Applications/My Game.app, then escapes spaces. A path without
                        // .app makes IndexOf return -1, so only the first 3 characters are kept.
                        this.launcher_exec = this.launcher_exec.Substring(0, this.launcher_exec.IndexOf(".app") + 4);
                        this.launcher_exec = this.launcher_exec.Replace(" ", "\\ ");

                        args[1] = this.launcher_exec;

                        ProcessStartInfo procinfo = new ProcessStartInfo();

                        // The string[] is taken as the params array, so {0} to {3} are the first
                        // four entries and the forceAdmin flag is not passed on this path.
                        procinfo.Arguments = String.Format("{0} {1} {2} {3}", args);
                        procinfo.WorkingDirectory = Environment.CurrentDirectory;

                        // Relative to the working directory, where extractUpdaterBinary has just
                        // built the bundle.
                        procinfo.FileName = "updater.app/Contents/MacOS/updater";

                        Process.Start(procinfo);
                    }
                    else
                    {
                        // Unknown runtime environment, reverting to Java updating

                        string args_java = String.Format("-jar updater.jar {0} {1} {2} {3}", args);

                        // Start loading updater

                        FileStream stream = File.Create("updater.jar");

                        // The jar comes from the embedded resource named updater and is hidden;
                        // cleanAutoUpdate deletes it on the next start.
                        FileInfo info = new FileInfo("updater.jar");

                        info.Attributes |= FileAttributes.Hidden;

                        Stream manifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater");

                        this.copyStream(manifest, stream);

                        stream.Close();
                        manifest.Close();

                        // End loading updater


                        ProcessStartInfo procinfo = new ProcessStartInfo();

                        procinfo.Arguments = args_java;
                        procinfo.WindowStyle = ProcessWindowStyle.Hidden;
                        procinfo.WorkingDirectory = Environment.CurrentDirectory;


                        // Uses the java found by getJavaBin; an empty path makes Process.Start
                        // throw, which reaches the error handler.
                        procinfo.FileName = this.getJavaBin();

                        Process.Start(procinfo);
                    }
                }
                else
                {

                    // The launcher path is quoted here, and all five arguments are passed.
                    string args_win = String.Format("{0} \"{1}\" {2} {3} {4}", args);

                    // Start loading updater

                    FileStream stream = File.Create("updater.exe");

                    FileInfo info = new FileInfo("updater.exe");

                    info.Attributes |= FileAttributes.Hidden;

                    Stream manifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater_win");

                    this.copyStream(manifest, stream);

                    stream.Close();
                    manifest.Close();

                    // End loading updater


                    ProcessStartInfo procinfo = new ProcessStartInfo();

                    procinfo.Arguments = args_win;
                    procinfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procinfo.WorkingDirectory = Environment.CurrentDirectory;

                    procinfo.FileName = "updater.exe";

                    // The runas verb asks the shell to start the updater elevated.
                    if (this.forceAdmin)
                        procinfo.Verb = "runas";
                    

                    Process.Start(procinfo);
                }

                // Runs right after the updater process is started; nothing waits for the updater
                // to finish.
                if (this.ondone_handler != null)
                {
                    OnDone handler = this.ondone_handler;
                    this.ondone_handler = null;

                    handler();
                }
            }
            catch (Exception e)
            {
                this._async_err(e);
            }
        }

        #endregion

        #region Http headers manipulation

        public void AddHttpHeader(string name, string value)
        {
            // The collection is assigned to every later request, so changes apply from the next
            // step on; adding an existing name appends to that header's value instead of replacing
            // it.
            this.headers.Add(name, value);
        }

        public void RemoveHttpHeader(string name)
        {
            this.headers.Remove(name);
        }

        public void CleanHttpHeaders()
        {
            this.headers.Clear();
        }

        #endregion

        #region Cleaning the current instance

        /// <summary>
        /// Clears downloads and extracted patches from earlier runs, plus the updater that Finish
        /// leaves on disk for this platform.
        /// </summary>
        private void cleanAutoUpdate()
        {
            DirectoryInfo di = new DirectoryInfo(AUTO_UPDATE_PATH);

            if (di.Exists)
            {
                di.Delete(true);

                // Waits until the deletion is visible before the constructor continues.
                while (di.Exists)
                    di.Refresh();
            }

            if (isMac())
            {
                if (isOSX())
                {
                    if (Directory.Exists("updater.app"))
                    {
                        Directory.Delete("updater.app", true);
                    }
                }
                else
                {
                    // File.Delete does not throw for a missing file, so no existence check is
                    // needed here.
                    File.Delete("updater.jar");
                }
            }
            else
            {
                File.Delete("updater.exe");
            }
        }

        /// <summary>
        /// Builds an updater.app bundle in the working directory from embedded resources, making
        /// the executable runnable before writing the remaining bundle files.
        /// </summary>
        private void extractUpdaterBinary()
        {
            var path = "";

            Directory.CreateDirectory("updater.app/Contents/Resources/Base.lproj");
            Directory.CreateDirectory("updater.app/Contents/Resources/en.lproj");
            Directory.CreateDirectory("updater.app/Contents/MacOS");

            path = "updater.app/Contents/MacOS/updater";

            FileStream stream = File.OpenWrite(path);
            Stream manifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.app_updater");

            this.copyStream(manifest, stream);

            stream.Close();
            manifest.Close();

            ProcessStartInfo procInfo = new ProcessStartInfo();

            procInfo.WorkingDirectory = Environment.CurrentDirectory;
            procInfo.Arguments = "+x " + path;
            procInfo.UseShellExecute = false;
            procInfo.FileName = "/bin/chmod";

            // Waits for chmod so the binary is executable before Finish starts it.
            Process.Start(procInfo).WaitForExit();

            var stream2 = File.OpenWrite("updater.app/Contents/Resources/Base.lproj/MainMenu.nib");
            Stream manifest2 = Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.app_MainMenu.nib");

            this.copyStream(manifest2, stream2);

            stream2.Close();
            manifest2.Close();

            var stream3 = File.OpenWrite("updater.app/Contents/Resources/en.lproj/InfoPlist.strings");
            var manifest3 = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.app_InfoPlist.strings");

            this.copyStream(manifest3, stream3);

            stream3.Close();
            manifest3.Close();

            var stream4 = File.OpenWrite("updater.app/Contents/Info.plist");
            var manifest4 = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.app_Info.plist");

            this.copyStream(manifest4, stream4);

            stream4.Close();
            manifest4.Close();

            var stream5 = File.OpenWrite("updater.app/Contents/PkgInfo");
            var manifest5 = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("updater.app_PkgInfo");

            this.copyStream(manifest5, stream5);

            stream5.Close();
            manifest5.Close();
        }

        /// <summary>
        /// Returns a java executable path, or an empty string when none is found.
        /// </summary>
        private string getJavaBin()
        {
            string path = "";
            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                FileInfo test_file = new FileInfo("/Library/Internet\\ Plug-Ins/JavaAppletPlugin.plugin/Contents/Home/bin/java");
                if (test_file.Exists)
                    path = test_file.FullName;
            }
            else
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    FileInfo test_file = new FileInfo("/usr/bin/java");
                    if (test_file.Exists)
                        path = test_file.FullName;
                }
                else
                {
                    // Scans both Program Files folders on the system drive for Java subfolders
                    // whose names contain jre and sort at or after jre7 by string order, keeping
                    // the greatest: with jre7 and jre8 present, jre8 wins.
                    string[] PROGRAM_FILES = {"Program Files", "Program Files (x86)" };

                    foreach (string PF in PROGRAM_FILES)
                    {
                        DirectoryInfo oracle = new DirectoryInfo(Environment.ExpandEnvironmentVariables("%systemdrive%") + "\\" + PF + "\\Java");

                        if (oracle.Exists)
                        {
                            DirectoryInfo[] jres = oracle.GetDirectories();

                            foreach (DirectoryInfo jre in jres)
                            {
                                if (jre.Name.Contains("jre"))
                                {
                                    if (jre.Name.CompareTo("jre7") >= 0)
                                    {
                                        bool can = true;

                                        // path holds the best folder so far; its last name part is
                                        // compared so only a greater name replaces it.
                                        if (path.Contains("jre"))
                                        {
                                            var latest = new FileInfo(path).Name;

                                            can = jre.Name.CompareTo(latest) == 1;
                                        }

                                        if (can)
                                        {
                                            path = jre.FullName;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Only a found JRE folder gets the executable appended; otherwise the empty
                    // string is returned.
                    if (path.Contains("jre"))
                    {
                        path += "\\bin\\java.exe";
                    }
                }
            }
            return path;
        }

        #endregion
    }
}
