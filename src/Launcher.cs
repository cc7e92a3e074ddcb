/*
 * Runs a browser-based app as a desktop program. It picks a writable data folder, copies the
 * embedded web files into it and serves them from a loopback-only HTTP server on a free port. It
 * then opens the page in a Chromium-family browser's app window with its own profile, or with the
 * system's URL handler if no known browser is found. Main blocks until the browser is gone, then
 * clears the shared volatile keepServing flag and closes the sockets, which ends the accept,
 * receive and announce loops. The same server's /lan/ routes connect the page to a UDP socket: the
 * page sets the room to announce, reads the rooms heard from peers, sends JSON blobs to peers and
 * long-polls an inbox. Room and blob state is shared between HTTP worker threads and the UDP
 * receive thread and is guarded by lanLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Launcher
{
    // ---- local network play (UDP) --------------------------------------------
    //
    // The browser UI cannot reach UDP, so the launcher owns the LAN service:
    // the page announces its room here, and the launcher broadcasts it on every
    // local segment. Peers heard from are listed as rooms and can be sent
    // messages directly.

    private const int LanPort = 45455;
    /// <summary>
    /// An announcement datagram is this prefix followed by tab-separated id and name; a reply adds
    /// a fourth field. The receiver matches the prefix with an ordinal comparison, so peers must
    /// send exactly these bytes.
    /// </summary>
    private const string LanAnnouncePrefix = "YJA\t";
    /// <summary>
    /// A blob datagram is this prefix followed directly by a JSON text, which the receiver strips
    /// off before storing the rest.
    /// </summary>
    private const string LanBlobPrefix = "YJS\t";
    /// <summary>
    /// A room that has not announced again within this span is dropped the next time the room list
    /// is read. The announce loop sends every 1.5 seconds, so about four missed announcements
    /// expire a peer.
    /// </summary>
    private static readonly TimeSpan LanRoomTtl = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Guards lanRooms, lanBlobs and lanBlobsDropped, which the UDP receive thread writes and HTTP
    /// worker threads read.
    /// </summary>
    private static readonly object lanLock = new object();
    /// <summary>
    /// Keyed by the id each peer chooses, compared ordinally, so ids that differ only in letter
    /// case are separate rooms.
    /// </summary>
    private static readonly Dictionary<string, LanRoom> lanRooms =
        new Dictionary<string, LanRoom>(StringComparer.Ordinal);
    /// <summary>
    /// Received blobs in arrival order. A blob's index plus lanBlobsDropped is its position in the
    /// cursor sequence that /lan/inbox hands out.
    /// </summary>
    private static readonly List<LanBlob> lanBlobs = new List<LanBlob>();
    /// <summary>
    /// Number of blobs removed from the front of lanBlobs. It only grows, in steps of 1000.
    /// </summary>
    private static int lanBlobsDropped;
    /// <summary>
    /// Null when the UDP service failed to start or has been stopped. Each user copies it to a
    /// local before checking it, so a concurrent StopLanService cannot null it between the check
    /// and the send.
    /// </summary>
    private static volatile UdpClient lanSocket;
    /// <summary>
    /// The id this launcher announces. Null or empty suspends both announcing and replying.
    /// Incoming announcements carrying this id are skipped, so the launcher never lists its own
    /// room.
    /// </summary>
    private static volatile string lanAnnounceId;
    /// <summary>
    /// Sent after the id in every announcement and reply; the page sets it through /lan/announce.
    /// </summary>
    private static volatile string lanAnnounceName = string.Empty;

    /// <summary>
    /// MessageBox and Clipboard are used from this thread, and both need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        string portableRoot = null;
        try
        {
            // Every later file lives under this root: the log, the extracted app folder and the
            // browser profile.
            portableRoot = ResolvePortableRoot();

            string appRoot = Path.Combine(portableRoot, "app");
            string profileRoot = Path.Combine(portableRoot, "edge-profile");

            // ResetLog runs before the first Log call, so an oversized log is trimmed and each
            // launch begins with a dated separator line.
            ResetLog(portableRoot);
            Log(portableRoot, "launch: " + AppDomain.CurrentDomain.BaseDirectory);
            Log(portableRoot, "data root: " + portableRoot);

            Directory.CreateDirectory(appRoot);
            Directory.CreateDirectory(profileRoot);

            // Each asset is copied from the embedded resources on every launch and overwrites any
            // earlier copy, so the server serves the files built into this executable.
            WriteResource(appRoot, "YiJian.index.html", "index.html");
            WriteResource(appRoot, "YiJian.styles.css", "styles.css");
            WriteResource(appRoot, "YiJian.ai-data.js", "ai-data.js");
            WriteResource(appRoot, "YiJian.app.js", "app.js");
            WriteResource(appRoot, "YiJian.records.js", "records.js");
            WriteResource(appRoot, "YiJian.net.js", "net.js");
            WriteResource(appRoot, "YiJian.pikafish.js", "pikafish.js");
            WriteResource(appRoot, "YiJian.ai-worker-bootstrap.js", "ai-worker-bootstrap.js");
            WriteResource(appRoot, "YiJian.xiangqi-kai.woff2", "xiangqi-kai.woff2");
            Log(portableRoot, "resources written to " + appRoot);

            // Port 0 lets the system pick a free port. Binding to loopback keeps the server
            // unreachable from other machines.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The chosen port is read back from the listener and goes into the URL, so each launch
            // can get a different port.
            int port = ((IPEndPoint)server.LocalEndpoint).Port;

            // The page is served from the SAME local server as its JavaScript, so
            // the AI worker and training page are same-origin and just work. Folder
            // URLs break because a browser blocks workers loaded from file://.
            string url = string.Format("http://127.0.0.1:{0}/index.html?desktop=1", port);
            Log(portableRoot, "server: listening on 127.0.0.1:" + port);

            // Local network play: a UDP service so players on the same WLAN can
            // find each other. Needs no login server, chat host, or WebSocket.
            StartLanService(portableRoot);

            // The accept loop runs on a background thread, so it does not keep the process alive
            // once Main returns.
            Thread serverThread = new Thread(delegate() { ServeLoop(server, appRoot); });
            serverThread.IsBackground = true;
            serverThread.Start();

            // The page is fetched through the real server before any browser starts; if every
            // attempt fails, the launcher stops here instead of opening a window that cannot load.
            if (!Probe(url))
            {
                // Clearing the flag before stopping the listener matters: AcceptTcpClient throws
                // once the listener stops, and ServeLoop breaks out on that.
                keepServing = false;
                try { server.Stop(); } catch { }
                Fail(portableRoot, "本地服务未就绪，页面可能无法打开。请关闭后重试。");
                return;
            }
            Log(portableRoot, "probe: ok for " + url);

            // The profile folder is prepared only after the server answers, just before the
            // browser that uses it is started.
            PrepareProfile(profileRoot);
            Log(portableRoot, "profile ready: " + profileRoot);

            /* Prefer a known Chromium-based browser in app-window mode; if none is
               found, fall back to whatever the system opens URLs with. */
            Browser browser = FindBrowser();
            if (browser != null)
            {
                Log(portableRoot, "browser: " + browser.Name + " at " + browser.Path);
                // The launcher stays open for as long as this browser, or the browser it hands the
                // page to, keeps a window open.
                Process browserProcess = LaunchBrowser(browser, url, profileRoot, appRoot);
                Log(portableRoot, "browser started: pid " + (browserProcess == null ? "null" : browserProcess.Id.ToString()));
                WaitForBrowser(browserProcess, browser.ProcessName, portableRoot);
            }
            else
            {
                Log(portableRoot, "browser: none detected, trying system default");
                // With no known browser, the URL goes to the shell, so whatever is registered for
                // http links opens it.
                Process fallback = OpenWithSystemDefault(url);
                if (fallback == null)
                {
                    // Diagnose copies the URL to the clipboard and tells the user to open it by
                    // hand. The launcher then exits, so the server it names stops at once.
                    Diagnose(portableRoot, url);
                    keepServing = false;
                    StopLanService();
                    try { server.Stop(); } catch { }
                    return;
                }
                // There is no known executable name here, so the name of the process the shell
                // started is used to watch for windows.
                WaitForBrowser(fallback, ProcessNameOf(fallback), portableRoot);
            }
            // Shutdown order: the flag first, so the loops stop after their current wait; then the
            // UDP socket is closed to release a blocked Receive; then the listener is stopped to
            // release AcceptTcpClient.
            keepServing = false;
            StopLanService();
            try { server.Stop(); } catch { }
            Log(portableRoot, "exit");
        }
        catch (Exception ex)
        {
            try
            {
                // portableRoot may still be null or unwritable at this point, so the error goes to
                // the folder beside the executable.
                Log(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YiJian-data"), "error: " + ex.Message);
            }
            catch { }
            MessageBox.Show("启动失败：" + ex.Message, "弈鉴",
                MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }

    /// <summary>
    /// Shared stop flag for ServeLoop, LanReceiveLoop and LanAnnounceLoop. It is volatile so the
    /// background threads see the write made by Main.
    /// </summary>
    private static volatile bool keepServing = true;

    // ---- tiny local HTTP server ---------------------------------------------

    private static void ServeLoop(TcpListener server, string appRoot)
    {
        while (keepServing)
        {
            TcpClient client;
            try
            {
                // Blocks until a connection arrives. It throws once the listener is stopped, which
                // is how this loop ends during shutdown.
                client = server.AcceptTcpClient();
            }
            catch
            {
                break;
            }
            // Each connection runs on a pool thread, so a slow client or a long-polling /lan/inbox
            // request never blocks new connections.
            ThreadPool.QueueUserWorkItem(delegate(object state) { HandleClient((TcpClient)state, appRoot); }, client);
        }
    }

    private static void HandleClient(TcpClient client, string appRoot)
    {
        try
        {
            // NoDelay lets the separate header and body writes go out without being held back to
            // be combined.
            client.NoDelay = true;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // Null only when the client closed the connection before sending any byte.
                HttpRequest request = ReadRequest(stream);
                if (request == null)
                {
                    return;
                }

                /* LAN routes answer from memory and must not fall through to the
                   file path below, which would turn "/lan/inbox" into a file
                   lookup. */
                if (request.Path.StartsWith("/lan/", StringComparison.Ordinal))
                {
                    HandleLan(request, stream);
                    return;
                }

                string decoded;
                // ReadRequest has already removed the query. If unescaping throws, the path is
                // treated as empty and the start page is served.
                try { decoded = Uri.UnescapeDataString(request.Path.TrimStart('/')); }
                catch { decoded = string.Empty; }

                // A bare "/" or an empty target maps to the start page.
                if (decoded.Length == 0)
                {
                    decoded = "index.html";
                }

                // Forward slashes become the platform separator, and GetFullPath resolves any ".."
                // segments, so the check below compares normalized absolute paths. For example,
                // "../launcher.log" resolves to the data root, outside appRoot, and gets 403.
                string filePath = Path.GetFullPath(Path.Combine(appRoot, decoded.Replace('/', Path.DirectorySeparatorChar)));
                string rootPath = Path.GetFullPath(appRoot);

                /* Block path traversal: the resolved file must stay inside appRoot. */
                if (!filePath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    WriteResponse(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forbidden"));
                    return;
                }

                if (!File.Exists(filePath))
                {
                    WriteResponse(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
                    return;
                }

                // The file is read whole and sent with an exact Content-Length; the connection
                // then closes after this one response.
                byte[] body = File.ReadAllBytes(filePath);
                WriteResponse(stream, 200, ContentTypeFor(filePath), body);
            }
        }
        catch
        {
            // A client dropping mid-request is not an error worth surfacing.
        }
    }

    /// <summary>
    /// Reads the header one byte at a time, so no body byte is consumed early. Reading stops at the
    /// blank line that ends the header, at end of stream, or at 64 KB.
    /// </summary>
    private static HttpRequest ReadRequest(NetworkStream stream)
    {
        List<byte> header = new List<byte>(1024);
        byte[] one = new byte[1];
        // The cap stops a client that never sends a blank line from growing this buffer without
        // bound.
        while (header.Count < 64 * 1024)
        {
            int n = stream.Read(one, 0, 1);
            if (n <= 0)
            {
                break;
            }
            header.Add(one[0]);
            int count = header.Count;
            // Checks whether the last four bytes are CRLF CRLF, the marker for the end of the
            // header.
            if (count >= 4 &&
                header[count - 4] == (byte)'\r' &&
                header[count - 3] == (byte)'\n' &&
                header[count - 2] == (byte)'\r' &&
                header[count - 1] == (byte)'\n')
            {
                break;
            }
        }
        // Nothing was read at all, so there is no request to parse.
        if (header.Count == 0)
        {
            return null;
        }

        // The header is decoded as UTF-8 and split on CRLF; the first line has the form "METHOD
        // target version".
        string text = Encoding.UTF8.GetString(header.ToArray());
        HttpRequest request = new HttpRequest();
        string[] lines = text.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        string[] first = lines[0].Split(' ');
        if (first.Length >= 1 && first[0].Length > 0)
        {
            request.Method = first[0].ToUpperInvariant();
        }
        // A request line with no target gets "/", which serves the start page.
        string target = first.Length >= 2 ? first[1] : "/";
        // The query is kept raw, without the '?', and only QueryInt reads it. For example,
        // "/lan/inbox?since=5&wait=2000" gives Path "/lan/inbox" and Query "since=5&wait=2000".
        int queryMark = target.IndexOf('?');
        if (queryMark >= 0)
        {
            request.Path = target.Substring(0, queryMark);
            request.Query = target.Substring(queryMark + 1);
        }
        else
        {
            request.Path = target;
        }

        // Lines without a colon, including the trailing empty lines, are skipped. A repeated
        // header keeps its last value, and names are compared case-insensitively through the
        // Headers dictionary.
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0)
            {
                request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
        }

        // A missing or unparsable Content-Length leaves length at 0, so no body is read.
        int length = 0;
        string contentLength;
        if (request.Headers.TryGetValue("Content-Length", out contentLength))
        {
            int.TryParse(contentLength, out length);
        }
        // A body over 1 MB is not read, and Body stays empty; ParseJson treats an empty body as no
        // JSON.
        if (length > 0 && length <= 1024 * 1024)
        {
            byte[] body = new byte[length];
            int offset = 0;
            // Read can return fewer bytes than asked for, so this loops until the declared length
            // arrives. If the client closes early, the end of the buffer stays zero.
            while (offset < length)
            {
                int chunk = stream.Read(body, offset, length - offset);
                if (chunk <= 0)
                {
                    break;
                }
                offset += chunk;
            }
            request.Body = body;
        }
        return request;
    }

    /// <summary>
    /// Only four extensions map to specific types. Anything else, including a file with no
    /// extension, is sent as application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string filePath)
    {
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".html") return "text/html; charset=utf-8";
        if (extension == ".css") return "text/css; charset=utf-8";
        if (extension == ".js") return "text/javascript; charset=utf-8";
        if (extension == ".woff2") return "font/woff2";
        return "application/octet-stream";
    }

    private static void WriteResponse(NetworkStream stream, int status, string contentType, byte[] body)
    {
        // The only statuses passed here are 200, 403 and 404, each with its matching reason
        // phrase; any other code would read "Error".
        string reason = status == 200 ? "OK" : (status == 404 ? "Not Found" : (status == 403 ? "Forbidden" : "Error"));
        StringBuilder header = new StringBuilder();
        header.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        header.Append("Content-Type: ").Append(contentType).Append("\r\n");
        header.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        // no-store makes the browser fetch each asset again on every load instead of from its
        // cache.
        header.Append("Cache-Control: no-store\r\n");
        // Matches HandleClient disposing the socket after one response; the client cannot reuse
        // the connection.
        header.Append("Connection: close\r\n\r\n");
        byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
        stream.Write(headerBytes, 0, headerBytes.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    private static bool Probe(string url)
    {
        // Up to 25 attempts. In the worst case this takes about 25 × (1.5 s timeout + 0.12 s
        // pause), roughly 40 seconds.
        for (int i = 0; i < 25; i++)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = null;
                request.Timeout = 1500;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Only a 200 counts as ready. GetResponse throws on error statuses, which
                    // lands in the catch and pauses 120 ms before the next try.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                Thread.Sleep(120);
            }
        }
        return false;
    }

    /// <summary>
    /// Creates the profile's Default folder and an empty "First Run" file when absent. Any failure
    /// is swallowed, so an unwritable profile never stops the launch.
    /// </summary>
    private static void PrepareProfile(string profileRoot)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(profileRoot, "Default"));
            string firstRun = Path.Combine(profileRoot, "First Run");
            if (!File.Exists(firstRun))
            {
                File.WriteAllText(firstRun, string.Empty);
            }
        }
        catch
        {
        }
    }

    private static void WaitForBrowser(Process browserProcess, string processName, string portableRoot)
    {
        /* If the launched process exits within a few seconds, it most likely
           handed the page off to an already running browser; then track that
           browser's windows instead of the launched process. */
        DateTime started = DateTime.UtcNow;
        // WaitForExit blocks Main for as long as the started browser process runs.
        if (browserProcess != null)
        {
            browserProcess.WaitForExit();
        }

        // An exit within 6 s, or no process at all, counts as a hand-off. Example: an exit after 2
        // s gives true and window tracking follows; an exit after 10 minutes gives false and the
        // method returns.
        bool handedOff = browserProcess == null ||
            DateTime.UtcNow - started < TimeSpan.FromSeconds(6);

        if (!handedOff)
        {
            Log(portableRoot, "browser closed normally");
            return;
        }

        Log(portableRoot, "browser process exited early - assuming a hand-off");

        // Waits up to 30 s for a window of the same executable name to appear, checking every 0.5
        // s.
        DateTime appears = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < appears && !BrowserWindowOpen(processName))
        {
            Thread.Sleep(500);
        }
        Log(portableRoot, "hand-off: window open = " + BrowserWindowOpen(processName));

        // Then keeps the launcher alive while any window of that executable exists, checking each
        // second, for at most 6 hours. Any window of that browser counts, not only this page's.
        DateTime limit = DateTime.UtcNow.AddHours(6);
        while (DateTime.UtcNow < limit && BrowserWindowOpen(processName))
        {
            Thread.Sleep(1000);
        }
        Log(portableRoot, "hand-off: no browser window left");
    }

    /// <summary>
    /// True when any running process with this name has a main window. A process that exits or
    /// refuses access during the check is skipped, and every Process object fetched is disposed in
    /// the finally block.
    /// </summary>
    private static bool BrowserWindowOpen(string processName)
    {
        // A null name comes from ProcessNameOf failing; it reports no window, so the wait loops in
        // WaitForBrowser end.
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }
        Process[] matches = null;
        try
        {
            matches = Process.GetProcessesByName(processName);
            foreach (Process candidate in matches)
            {
                try
                {
                    if (!candidate.HasExited && candidate.MainWindowHandle != IntPtr.Zero)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (matches != null)
            {
                foreach (Process candidate in matches)
                {
                    try { candidate.Dispose(); } catch { }
                }
            }
        }
        return false;
    }

    private static void Fail(string portableRoot, string message)
    {
        Log(portableRoot, "fail: " + message);
        MessageBox.Show(message, "弈鉴", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// The process name is the executable file name without its extension, which is the form
    /// GetProcessesByName matches.
    /// </summary>
    private static Browser Known(string name, string path)
    {
        return new Browser { Name = name, Path = path, ProcessName = Path.GetFileNameWithoutExtension(path) };
    }

    /* App mode runs a Chromium browser without its tabs, address bar or toolbar,
       so the window is the page and nothing else - a programme window, not a
       browser window. */
    private static Browser FindBrowser()
    {
        // Browser families are tried in a fixed order. Within each family the App Paths registry
        // entry comes first, then the usual install folders, and the first file that exists wins.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string edge = FirstExisting(new string[] {
            ReadAppPath("msedge.exe"),
            Path.Combine(programFilesX86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programFiles, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(local, "Microsoft", "Edge", "Application", "msedge.exe"),
        });
        if (edge != null)
        {
            return Known("Microsoft Edge", edge);
        }

        string chrome = FirstExisting(new string[] {
            ReadAppPath("chrome.exe"),
            Path.Combine(programFiles, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(programFilesX86, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(local, "Google", "Chrome", "Application", "chrome.exe"),
        });
        if (chrome != null)
        {
            return Known("Google Chrome", chrome);
        }

        string brave = FirstExisting(new string[] {
            ReadAppPath("brave.exe"),
            Path.Combine(programFiles, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
            Path.Combine(programFilesX86, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
        });
        if (brave != null)
        {
            return Known("Brave", brave);
        }

        /* Further Chromium-family browsers. Each is reached through its App Paths
           registration first, since their install locations are less predictable. */
        string vivaldi = FirstExisting(new string[] {
            ReadAppPath("vivaldi.exe"),
            Path.Combine(local, "Vivaldi", "Application", "vivaldi.exe"),
            Path.Combine(programFiles, "Vivaldi", "Application", "vivaldi.exe"),
            Path.Combine(programFilesX86, "Vivaldi", "Application", "vivaldi.exe"),
        });
        if (vivaldi != null)
        {
            return Known("Vivaldi", vivaldi);
        }

        string opera = FirstExisting(new string[] {
            ReadAppPath("opera.exe"),
            Path.Combine(local, "Programs", "Opera", "opera.exe"),
            Path.Combine(programFiles, "Opera", "opera.exe"),
            Path.Combine(programFilesX86, "Opera", "opera.exe"),
        });
        if (opera != null)
        {
            return Known("Opera", opera);
        }

        string qihoo360 = FirstExisting(new string[] {
            ReadAppPath("360se.exe"),
            ReadAppPath("360chrome.exe"),
            Path.Combine(programFilesX86, "360", "360se6", "Application", "360se.exe"),
            Path.Combine(programFiles, "360", "360se6", "Application", "360se.exe"),
            Path.Combine(local, "360Chrome", "Chrome", "Application", "360chrome.exe"),
        });
        if (qihoo360 != null)
        {
            return Known("360 浏览器", qihoo360);
        }

        string qq = FirstExisting(new string[] {
            ReadAppPath("QQBrowser.exe"),
            Path.Combine(programFiles, "Tencent", "QQBrowser", "QQBrowser.exe"),
            Path.Combine(programFilesX86, "Tencent", "QQBrowser", "QQBrowser.exe"),
        });
        if (qq != null)
        {
            return Known("QQ 浏览器", qq);
        }

        // Null sends Main to the system-default fallback.
        return null;
    }

    /// <summary>
    /// Starts the browser with --app pointing at the local URL and --user-data-dir pointing at the
    /// launcher's own profile folder. The last flag disables the feature named
    /// WebRtcHideLocalIpsWithMdns.
    /// </summary>
    private static Process LaunchBrowser(Browser browser, string url, string profileRoot, string appRoot)
    {
        string arguments = string.Format(
            "--app=\"{0}\" --user-data-dir=\"{1}\" --start-maximized --no-first-run --no-default-browser-check --disable-sync --disable-features=WebRtcHideLocalIpsWithMdns",
            url, profileRoot);
        // UseShellExecute false runs the executable directly with these arguments, with the
        // extracted app folder as its working directory.
        return Process.Start(new ProcessStartInfo
        {
            FileName = browser.Path,
            Arguments = arguments,
            UseShellExecute = false,
            WorkingDirectory = appRoot
        });
    }

    /// <summary>
    /// Shell execution opens the URL with its registered handler. Process.Start returns null when
    /// no new process is started, and an exception also yields null; Main treats both as failure.
    /// </summary>
    private static Process OpenWithSystemDefault(string url)
    {
        try
        {
            return Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reading ProcessName throws once the process has exited, and null is returned instead.
    /// </summary>
    private static string ProcessNameOf(Process process)
    {
        try
        {
            return process.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null and empty entries are skipped, so a ReadAppPath miss can sit in the candidate lists.
    /// </summary>
    private static string FirstExisting(params string[] candidates)
    {
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Deletes the log only after it passes 64 KB, so several launches build up before it starts
    /// over, then appends a dated separator.
    /// </summary>
    private static void ResetLog(string portableRoot)
    {
        try
        {
            Directory.CreateDirectory(portableRoot);
            string file = Path.Combine(portableRoot, "launcher.log");
            if (File.Exists(file) && new FileInfo(file).Length > 64 * 1024)
            {
                File.Delete(file);
            }
            File.AppendAllText(file, "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====" + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each line starts with the local time. Write failures are ignored, so logging never stops the
    /// launcher.
    /// </summary>
    private static void Log(string portableRoot, string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(portableRoot, "launcher.log"),
                DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the per-user keys, then the machine-wide keys, each in both the native and the
    /// WOW6432Node view. It returns the first default value that names an existing file.
    /// </summary>
    private static string ReadAppPath(string exeName)
    {
        string[] subkeys = new string[] {
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exeName,
            "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exeName
        };
        RegistryKey[] roots = new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine };

        foreach (RegistryKey root in roots)
        {
            foreach (string subkey in subkeys)
            {
                try
                {
                    using (RegistryKey key = root.OpenSubKey(subkey))
                    {
                        if (key == null)
                        {
                            continue;
                        }
                        // GetValue(null) reads the key's default value, which is where the
                        // executable's full path is stored.
                        string value = key.GetValue(null) as string;
                        if (!string.IsNullOrEmpty(value) && File.Exists(value))
                        {
                            return value;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        return null;
    }

    private static string ResolvePortableRoot()
    {
        // Prefer the folder beside the exe (truly portable).
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YiJian-data");
        // IsWritable also creates the folder, so a successful check leaves it in place.
        if (IsWritable(beside))
        {
            return beside;
        }

        // Otherwise fall back to a per-user data folder.
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YiJian");
        if (IsWritable(local))
        {
            return local;
        }

        // If neither folder is writable, the folder beside the executable is returned anyway.
        // Creating the app folder in Main then throws, and Main's catch reports the error.
        return beside;
    }

    /// <summary>
    /// Creates the folder, then writes and deletes a probe file. Any exception along the way means
    /// not writable.
    /// </summary>
    private static bool IsWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, ".write-probe");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Diagnose(string portableRoot, string url)
    {
        Log(portableRoot, "diagnose: no browser, url " + url);
        try
        {
            // The clipboard needs the STA thread that Main runs on. A failure here only loses the
            // copy.
            Clipboard.SetText(url);
        }
        catch
        {
        }

        string message =
            "未能自动打开浏览器，但本地服务已经启动。" + Environment.NewLine +
            Environment.NewLine +
            "请在任意浏览器中打开下面的地址：" + Environment.NewLine +
            url + Environment.NewLine +
            Environment.NewLine +
            "该地址已复制到剪贴板。";
        MessageBox.Show(message, "弈鉴", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }

    private static void WriteResource(string appRoot, string resourceName, string fileName)
    {
        string outputPath = Path.Combine(appRoot, fileName);
        Assembly asm = Assembly.GetExecutingAssembly();

        /* A double-clicked copy can launch twice within a fraction of a second, and
           both instances then write the same files while the other may have them
           open. Sharing read access and retrying turns that race into a no-op the
           second time around, since the file is already complete. */
        for (int attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                // An unknown resource name gives a null stream. That raises
                // InvalidOperationException, which neither retry catch handles, so it goes
                // straight to Main.
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("缺少应用资源：" + resourceName);
                    }
                    // FileMode.Create truncates an existing file. FileShare.Read lets another
                    // instance read the file while it is being written.
                    using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        stream.CopyTo(output);
                    }
                }
                return;
            }
            catch (IOException)
            {
                // Six attempts 200 ms apart, about one second in total; the sixth failure is
                // rethrown to Main.
                if (attempt == 5)
                {
                    throw;
                }
                Thread.Sleep(200);
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt == 5)
                {
                    throw;
                }
                Thread.Sleep(200);
            }
        }
    }

    private sealed class Browser
    {
        public string Name;
        public string Path;
        public string ProcessName;
    }

    // ---- local network play --------------------------------------------------

    private sealed class LanRoom
    {
        /// <summary>
        /// Id is also the key in lanRooms. Port is always LanPort, because the receiver records
        /// that and not the datagram's source port.
        /// </summary>
        public string Id;
        public string Name;
        public string Ip;
        public int Port;
        /// <summary>
        /// UTC time of the latest announcement, compared with LanRoomTtl in LanRoomsJson.
        /// </summary>
        public DateTime SeenAt;
    }

    private sealed class LanBlob
    {
        /// <summary>
        /// Source address and port of the datagram, so the page can send an answer straight back
        /// through /lan/send.
        /// </summary>
        public string Ip;
        public int Port;
        /// <summary>
        /// Holds JSON produced by the serializer, so LanInboxJson can insert it into its output
        /// unescaped.
        /// </summary>
        public string Json;
    }

    private sealed class HttpRequest
    {
        /// <summary>
        /// Defaults apply when the request line lacks a method or a target.
        /// </summary>
        public string Method = "GET";
        public string Path = "/";
        public string Query = string.Empty;
        public Dictionary<string, string> Headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
    }

    private static void StartLanService(string portableRoot)
    {
        try
        {
            UdpClient udp = new UdpClient();
            // Address reuse lets a second launcher on the same machine bind the same UDP port
            // instead of failing.
            udp.ExclusiveAddressUse = false;
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound on every interface, so broadcasts from any local segment arrive.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, LanPort));
            udp.EnableBroadcast = true;
            // The socket is published only after binding succeeds, and the threads are started
            // after that.
            lanSocket = udp;

            Thread receiver = new Thread(LanReceiveLoop);
            receiver.IsBackground = true;
            receiver.Start();
            Thread announcer = new Thread(LanAnnounceLoop);
            announcer.IsBackground = true;
            announcer.Start();
            Log(portableRoot, "lan: listening on udp " + LanPort);
        }
        catch (Exception ex)
        {
            // On any failure the service stays off: /lan/hello reports active false, and sends and
            // announcements find no socket and do nothing.
            lanSocket = null;
            Log(portableRoot, "lan: unavailable - " + ex.Message);
        }
    }

    /// <summary>
    /// Setting the field to null first makes the loops treat the service as stopped. Close then
    /// makes a pending Receive throw, and the receive loop exits.
    /// </summary>
    private static void StopLanService()
    {
        UdpClient udp = lanSocket;
        lanSocket = null;
        if (udp != null)
        {
            try { udp.Close(); } catch { }
        }
    }

    private static void LanReceiveLoop()
    {
        while (keepServing)
        {
            UdpClient udp = lanSocket;
            if (udp == null)
            {
                return;
            }
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] bytes;
            // remote is filled in with the sender's address. An error during shutdown ends the
            // loop; any other error skips to the next datagram.
            try { bytes = udp.Receive(ref remote); }
            catch
            {
                if (!keepServing || lanSocket == null) break;
                continue;
            }
            string text;
            try { text = Encoding.UTF8.GetString(bytes); }
            catch { continue; }
            if (text.StartsWith(LanAnnouncePrefix, StringComparison.Ordinal))
            {
                string[] parts = text.Split(new char[] { '\t' });
                // This launcher's own broadcasts come back to it and are ignored by id. Fewer than
                // three fields means a malformed announcement.
                if (parts.Length >= 3 && parts[1] != lanAnnounceId)
                {
                    // The room address is taken from the datagram's source, so a peer never needs
                    // to know its own IP.
                    LanRememberRoom(parts[1], parts[2], remote.Address.ToString(), LanPort);
                    // Reply directly so the announcing peer learns this room too. A reply has a
                    // fourth field and is not answered, or two hosting peers would answer each
                    // other without end.
                    if (parts.Length == 3)
                    {
                        LanReplyAnnounce(remote);
                    }
                }
            }
            else if (text.StartsWith(LanBlobPrefix, StringComparison.Ordinal))
            {
                // The source port is kept, so an answer can go to exactly the socket that sent the
                // blob.
                LanRememberBlob(remote.Address.ToString(), remote.Port,
                    text.Substring(LanBlobPrefix.Length));
            }
        }
    }

    /// <summary>
    /// Inserts a new room or updates an existing one. An empty id is ignored, and each announcement
    /// refreshes the name, address and SeenAt.
    /// </summary>
    private static void LanRememberRoom(string id, string name, string ip, int port)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        lock (lanLock)
        {
            LanRoom room;
            if (!lanRooms.TryGetValue(id, out room))
            {
                room = new LanRoom { Id = id };
                lanRooms[id] = room;
            }
            room.Name = name;
            room.Ip = ip;
            room.Port = port;
            room.SeenAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Empty payloads and payloads that do not parse as JSON are dropped before the lock is taken.
    /// </summary>
    private static void LanRememberBlob(string ip, int port, string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return;
        }
        json = LanNormalizeJson(json);
        if (json == null)
        {
            return;
        }
        lock (lanLock)
        {
            // Caps memory at 2000 blobs by discarding the oldest 1000 in one step, rather than
            // trimming one at a time on every add. The inbox cursor counts the discarded ones, so
            // a page's cursor still points at the same blob afterwards.
            if (lanBlobs.Count >= 2000)
            {
                // Example: with 2000 blobs and none dropped, the blob at index 1500 moves to index
                // 500 and lanBlobsDropped becomes 1000, so its cursor position stays 1500.
                lanBlobs.RemoveRange(0, 1000);
                lanBlobsDropped += 1000;
            }
            lanBlobs.Add(new LanBlob { Ip = ip, Port = port, Json = json });
        }
    }

    /// <summary>
    /// Parses the text and serializes it again, which yields JSON the serializer itself wrote, or
    /// null on a parse error.
    /// </summary>
    private static string LanNormalizeJson(string json)
    {
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(serializer.DeserializeObject(json));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Answers an announcement by unicast to the sender's address on LanPort, adding the fourth
    /// field "reply"; the receiver's field count stops this from being answered again.
    /// </summary>
    private static void LanReplyAnnounce(IPEndPoint remote)
    {
        UdpClient udp = lanSocket;
        string id = lanAnnounceId;
        if (udp == null || string.IsNullOrEmpty(id))
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(
            LanAnnouncePrefix + id + "\t" + (lanAnnounceName ?? string.Empty) + "\treply");
        try { udp.Send(bytes, bytes.Length, new IPEndPoint(remote.Address, LanPort)); }
        catch { }
    }

    /// <summary>
    /// Builds a JSON array of the machine's IPv4 addresses on interfaces that are up and not
    /// loopback. On an enumeration error it returns what was gathered so far, possibly "[]".
    /// </summary>
    private static string LanLocalAddressesJson()
    {
        StringBuilder builder = new StringBuilder("[");
        bool first = true;
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                    {
                        if (!first)
                        {
                            builder.Append(',');
                        }
                        first = false;
                        builder.Append('"').Append(JsonEscape(addr.Address.ToString())).Append('"');
                    }
                }
            }
        }
        catch
        {
        }
        builder.Append(']');
        return builder.ToString();
    }

    /// <summary>
    /// Sends to every subnet broadcast address every 1.5 s while an id is set. A stop request
    /// clears the id, which pauses sending without ending the thread.
    /// </summary>
    private static void LanAnnounceLoop()
    {
        while (keepServing)
        {
            UdpClient udp = lanSocket;
            string id = lanAnnounceId;
            if (udp != null && !string.IsNullOrEmpty(id))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(
                    LanAnnouncePrefix + id + "\t" + (lanAnnounceName ?? string.Empty));
                foreach (IPAddress broadcast in LanBroadcastAddresses())
                {
                    try { udp.Send(bytes, bytes.Length, new IPEndPoint(broadcast, LanPort)); }
                    catch { }
                }
            }
            Thread.Sleep(1500);
        }
    }

    private static List<IPAddress> LanBroadcastAddresses()
    {
        List<IPAddress> result = new List<IPAddress>();
        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    IPAddress mask = addr.IPv4Mask;
                    if (mask == null)
                    {
                        continue;
                    }
                    byte[] ip = addr.Address.GetAddressBytes();
                    byte[] m = mask.GetAddressBytes();
                    if (ip.Length != 4 || m.Length != 4)
                    {
                        continue;
                    }
                    byte[] bc = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        bc[i] = (byte)(ip[i] | (m[i] ^ 255));
                    }
                    result.Add(new IPAddress(bc));
                }
            }
        }
        catch
        {
        }
        if (result.Count == 0)
        {
            result.Add(IPAddress.Broadcast);
        }
        return result;
    }

    /// <summary>
    /// A port of 0 or less means LanPort. The blob is silently dropped when the socket is null, the
    /// JSON is empty or the IP does not parse.
    /// </summary>
    private static void LanSend(string ip, int port, string json)
    {
        UdpClient udp = lanSocket;
        if (udp == null || string.IsNullOrEmpty(json))
        {
            return;
        }
        IPAddress addr;
        if (!IPAddress.TryParse(ip, out addr))
        {
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(LanBlobPrefix + json);
        try { udp.Send(bytes, bytes.Length, new IPEndPoint(addr, port > 0 ? port : LanPort)); }
        catch { }
    }

    /// <summary>
    /// Stale ids are collected first and removed after the loop, because removing from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private static string LanRoomsJson()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("{\"rooms\":[");
        DateTime now = DateTime.UtcNow;
        lock (lanLock)
        {
            List<string> stale = new List<string>();
            bool first = true;
            foreach (KeyValuePair<string, LanRoom> pair in lanRooms)
            {
                LanRoom room = pair.Value;
                if (now - room.SeenAt > LanRoomTtl)
                {
                    stale.Add(pair.Key);
                    continue;
                }
                if (!first) builder.Append(',');
                first = false;
                builder.Append("{\"id\":\"").Append(JsonEscape(room.Id))
                    .Append("\",\"name\":\"").Append(JsonEscape(room.Name))
                    .Append("\",\"ip\":\"").Append(JsonEscape(room.Ip))
                    .Append("\",\"port\":").Append(room.Port)
                    .Append(",\"lastSeen\":").Append((long)(now - room.SeenAt).TotalMilliseconds)
                    .Append('}');
            }
            foreach (string id in stale)
            {
                lanRooms.Remove(id);
            }
        }
        builder.Append("]}");
        return builder.ToString();
    }

    /// <summary>
    /// Long poll: returns at once when blobs newer than since exist; otherwise waits up to waitMs
    /// for one to arrive.
    /// </summary>
    private static string LanInboxJson(int since, int waitMs)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        while (true)
        {
            lock (lanLock)
            {
                int count = lanBlobs.Count;
                // Example: dropped 1000, count 50, since 1040; 1050 > 1040, so start is 40, and
                // blobs 40 to 49 are returned with cursor 1050.
                if (lanBlobsDropped + count > since || waitMs <= 0 || DateTime.UtcNow >= deadline)
                {
                    // The cursor is clamped into the blobs still held, so a too-small or too-large
                    // "since" yields a full or empty list instead of an index error.
                    int start = Math.Max(0, Math.Min(since - lanBlobsDropped, count));
                    StringBuilder builder = new StringBuilder();
                    // The returned cursor is the number of blobs received so far; the caller passes
                    // it back as "since" to get only newer blobs.
                    builder.Append("{\"cursor\":").Append(lanBlobsDropped + count).Append(",\"blobs\":[");
                    for (int i = start; i < count; i++)
                    {
                        if (i > start) builder.Append(',');
                        LanBlob blob = lanBlobs[i];
                        builder.Append("{\"ip\":\"").Append(JsonEscape(blob.Ip))
                            .Append("\",\"port\":").Append(blob.Port)
                            .Append(",\"data\":").Append(blob.Json)
                            .Append('}');
                    }
                    builder.Append("]}");
                    return builder.ToString();
                }
            }
            // The sleep happens outside the lock, so the receive thread can add blobs during the
            // wait.
            Thread.Sleep(40);
        }
    }

    private static void HandleLan(HttpRequest request, NetworkStream stream)
    {
        string route = request.Path;
        // hello and rooms are answered for any method, before the Host and Origin check.
        if (route == "/lan/hello")
        {
            WriteJson(stream, "{\"ok\":true,\"proto\":1,\"name\":\"YiJian\"," +
                "\"platform\":\"windows\",\"udp\":" + LanPort +
                ",\"active\":" + (lanSocket != null ? "true" : "false") +
                ",\"ips\":" + LanLocalAddressesJson() + "}");
            return;
        }
        if (route == "/lan/rooms")
        {
            WriteJson(stream, LanRoomsJson());
            return;
        }
        // Only this launcher's page may announce or send: a page of another site, in any browser on
        // the machine, carries its own Origin, and one that reaches 127.0.0.1 through a rebound DNS
        // name carries its own Host.
        string host, origin;
        if (request.Method == "POST" &&
            (!request.Headers.TryGetValue("Host", out host) || !host.StartsWith("127.0.0.1:", StringComparison.Ordinal) ||
             (request.Headers.TryGetValue("Origin", out origin) && origin != "http://" + host)))
        {
            WriteResponse(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forbidden"));
            return;
        }
        // announce or send with any other method falls through to the 404 at the end.
        if (route == "/lan/announce" && request.Method == "POST")
        {
            Dictionary<string, object> body = ParseJson(request.Body);
            // {"stop":true} clears the id. Otherwise {"room":{"id":..,"name":..}} sets both; a
            // room without an id sets an empty id, which also suspends announcing.
            bool stop = body != null && body.ContainsKey("stop") && Convert.ToBoolean(body["stop"]);
            if (stop)
            {
                lanAnnounceId = null;
            }
            else
            {
                Dictionary<string, object> room = body != null && body.ContainsKey("room")
                    ? body["room"] as Dictionary<string, object> : null;
                if (room != null)
                {
                    lanAnnounceName = Str(room, "name");
                    lanAnnounceId = Str(room, "id");
                }
            }
            WriteJson(stream, "{\"ok\":true}");
            return;
        }
        if (route == "/lan/send" && request.Method == "POST")
        {
            Dictionary<string, object> body = ParseJson(request.Body);
            if (body != null)
            {
                // data may be a string holding JSON or a parsed object, and an object is
                // serialized back to text. A string that is not JSON is dropped by the receiving
                // peer's LanNormalizeJson.
                object data = body.ContainsKey("data") ? body["data"] : null;
                string text = data as string;
                if (text == null && data != null)
                {
                    text = new JavaScriptSerializer().Serialize(data);
                }
                LanSend(Str(body, "ip"), ToInt(body, "port"), text);
            }
            WriteJson(stream, "{\"ok\":true}");
            return;
        }
        if (route == "/lan/inbox")
        {
            // A missing since gives 0, which returns every blob still held. wait is clamped to
            // between 0 and 30000 ms.
            int since = QueryInt(request.Query, "since", 0);
            int wait = QueryInt(request.Query, "wait", 0);
            if (wait < 0) wait = 0;
            if (wait > 30000) wait = 30000;
            WriteJson(stream, LanInboxJson(since, wait));
            return;
        }
        WriteResponse(stream, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not found"));
    }

    private static void WriteJson(NetworkStream stream, string json)
    {
        WriteResponse(stream, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Returns null for an empty body, invalid JSON, or anything that does not deserialize as a
    /// JSON object.
    /// </summary>
    private static Dictionary<string, object> ParseJson(byte[] body)
    {
        if (body == null || body.Length == 0)
        {
            return null;
        }
        try
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            return serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing key or a null value becomes an empty string; any other value goes through
    /// Convert.ToString.
    /// </summary>
    private static string Str(Dictionary<string, object> dict, string key)
    {
        if (dict == null || !dict.ContainsKey(key))
        {
            return string.Empty;
        }
        object value = dict[key];
        return value == null ? string.Empty : Convert.ToString(value);
    }

    /// <summary>
    /// Returns 0 for a missing key or a value Convert.ToInt32 rejects.
    /// </summary>
    private static int ToInt(Dictionary<string, object> dict, string key)
    {
        if (dict == null || !dict.ContainsKey(key))
        {
            return 0;
        }
        try { return Convert.ToInt32(dict[key]); }
        catch { return 0; }
    }

    /// <summary>
    /// The first matching key with a parsable integer wins. Pairs without '=' are skipped, and
    /// values are not URL-decoded.
    /// </summary>
    private static int QueryInt(string query, string key, int fallback)
    {
        if (string.IsNullOrEmpty(query))
        {
            return fallback;
        }
        foreach (string pair in query.Split(new char[] { '&' }))
        {
            int eq = pair.IndexOf('=');
            string name = eq >= 0 ? pair.Substring(0, eq) : pair;
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase) && eq >= 0)
            {
                int value;
                if (int.TryParse(pair.Substring(eq + 1), out value))
                {
                    return value;
                }
            }
        }
        return fallback;
    }

    private static string JsonEscape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        StringBuilder builder = new StringBuilder(text.Length + 8);
        foreach (char c in text)
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < 32)
                    {
                        builder.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        builder.Append(c);
                    }
                    break;
            }
        }
        return builder.ToString();
    }
}
