/*
 * Starts a Windows Forms program and defines the parts it is built from. Config reads timeouts,
 * parallelism, resolver addresses and blocklist zone names from an INI file, creating the file
 * from embedded defaults if it is missing, and falls back to the machine's own resolvers.
 * DnsClient builds raw UDP queries for A or TXT records, waits for the reply whose id matches, and
 * parses it into a DnsResult. ReverseName turns an address into reversed-octet or reversed-nibble
 * labels. ListEntry ties a zone to a list row and maps its check state to a label and a colour,
 * and two small controls change how things are drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DNSBLCheck
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only the first command-line argument is passed on; with no arguments the form gets
            // null.
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
        }
    }

    // ---------------------------------------------------------------
    // Settings, read from a plain INI file with [Settings] and
    // [Blacklists] sections. To add a list just add the zone name to
    // the [Blacklists] section, one per line.
    // ---------------------------------------------------------------
    class Config
    {
        /// <summary>
        /// Kept so that SaveLastAddress writes back to the same file that Load read.
        /// </summary>
        public string FilePath;
        /// <summary>
        /// A key that is missing or not a number keeps these defaults, and Load clamps Timeout to
        /// 200..60000, Retries to 0..10 and MaxParallel to 1..128.
        /// </summary>
        public int Timeout = 3000;        // ms per DNS query
        public int Retries = 1;           // extra attempts after a timeout
        public int MaxParallel = 16;      // parallel queries
        public List<IPAddress> DnsServers = new List<IPAddress>();
        /// <summary>
        /// True only when the INI gave at least one parsable address; otherwise DnsServers holds
        /// the system resolvers.
        /// </summary>
        public bool DnsServersFromIni;
        public List<string> Blacklists = new List<string>();
        public string LastAddress = "";

        public const string DefaultIni =
@"; DNSBLCheck.ini - configuration for DNSBL Check

[Settings]
; Timeout per DNS query in milliseconds
Timeout=3000
; Number of retries after a timeout
Retries=1
; Maximum number of parallel queries
MaxParallel=16
; DNS server(s) to use, comma separated (e.g. 192.168.1.1,10.0.0.1).
; Empty = use the DNS servers of this computer.
; Note: Spamhaus refuses queries via large public resolvers (8.8.8.8, 1.1.1.1, ...).
DnsServer=
LastAddress=

[Blacklists]
; One DNSBL zone per line. Lines starting with ; or # are disabled.
; The forms ""zone"", ""1=zone"" and ""zone=description"" are accepted.
spam.dnsbl.anonmails.de
zen.spamhaus.org
ix.dnsbl.manitu.net
bl.mailspike.net
dnsbl-1.uceprotect.net
cbl.abuseat.org
bl.spamcop.net
bl.spameatingmonkey.net
b.barracudacentral.org
psbl.surriel.com
truncate.gbudb.net
dnsbl.justspam.org
hostkarma.junkemailfilter.com
dnsbl.kempt.net
; discontinued lists:
;ix.dnsbl.manitu.net
";

        /// <summary>
        /// This Win32 call rewrites a single key inside its section and leaves the rest of the
        /// file, comments included, as it was.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        /// <summary>
        /// Reads the file line by line and tracks the current section; a key's meaning depends on
        /// which section it appears in.
        /// </summary>
        public static Config Load(string path)
        {
            var cfg = new Config();
            cfg.FilePath = path;

            if (!File.Exists(path))
            {
                // A failed write is ignored, and the code below then parses the embedded defaults
                // directly.
                try { File.WriteAllText(path, DefaultIni, Encoding.ASCII); } catch { }
            }

            string[] lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.Default) :
                             DefaultIni.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

            string section = "";
            // Zones are deduplicated without regard to case, and the first spelling and its
            // position in the file win.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with ; or # are skipped in every section, which
                // is how a zone is disabled.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are lowercased, so [Settings] and [SETTINGS] both match.
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }

                string key = line;
                string value = "";
                int eq = line.IndexOf('=');
                // The line is split at the first '=' only, so a value may itself contain '='; a
                // line with no '=' is a bare key with an empty value.
                if (eq >= 0) { key = line.Substring(0, eq).Trim(); value = line.Substring(eq + 1).Trim(); }

                if (section == "settings")
                {
                    switch (key.ToLowerInvariant())
                    {
                        // Unknown keys in [Settings] fall through the switch and are ignored.
                        case "timeout": cfg.Timeout = ParseInt(value, cfg.Timeout, 200, 60000); break;
                        case "retries": cfg.Retries = ParseInt(value, cfg.Retries, 0, 10); break;
                        case "maxparallel": cfg.MaxParallel = ParseInt(value, cfg.MaxParallel, 1, 128); break;
                        case "lastaddress": cfg.LastAddress = value; break;
                        case "dnsserver":
                        case "dnsservers":
                            // Commas, semicolons and spaces all separate addresses, and tokens
                            // that are not IP addresses are dropped. If the key occurs more than
                            // once, the lists add up.
                            foreach (string s in value.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                IPAddress ip;
                                if (IPAddress.TryParse(s.Trim(), out ip)) cfg.DnsServers.Add(ip);
                            }
                            break;
                    }
                }
                else if (section == "blacklists" || section == "blacklist" || section == "dnsbl")
                {
                    // accept "zone", "1=zone" and "zone=description" forms
                    string zone = key;
                    // For "1=zen.example" the key has no dot and the value does, so the value is
                    // the zone. For "zen.example=My list" the key has a dot and is kept.
                    if (eq >= 0 && !key.Contains(".") && value.Contains(".")) zone = value;
                    // A trailing dot is dropped, so "zen.example." and "zen.example" count as one
                    // entry.
                    zone = zone.Trim().TrimEnd('.');
                    if (zone.Length == 0) continue;
                    if (known.Add(zone)) cfg.Blacklists.Add(zone);
                }
            }
            cfg.DnsServersFromIni = cfg.DnsServers.Count > 0;
            if (!cfg.DnsServersFromIni)
                cfg.DnsServers = GetSystemDnsServers();
            return cfg;
        }

        /// <summary>
        /// If the text does not parse, the default is returned; otherwise the value is clamped. For
        /// example, Timeout=100000 gives 60000 and Timeout=abc keeps 3000.
        /// </summary>
        private static int ParseInt(string s, int def, int min, int max)
        {
            int v;
            if (!int.TryParse(s, out v)) return def;
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// Collects resolver addresses from interfaces that are up and not loopback, with
        /// duplicates removed. IPv4 addresses come first because Query uses only the first two
        /// servers.
        /// </summary>
        public static List<IPAddress> GetSystemDnsServers()
        {
            var v4 = new List<IPAddress>();
            var v6 = new List<IPAddress>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    // IPv6 site-local resolver addresses are skipped.
                    foreach (IPAddress a in props.DnsAddresses)
                    {
                        if (a.AddressFamily == AddressFamily.InterNetwork)
                        { if (!v4.Contains(a)) v4.Add(a); }
                        else if (a.AddressFamily == AddressFamily.InterNetworkV6)
                        { if (!a.IsIPv6SiteLocal && !v6.Contains(a)) v6.Add(a); }
                    }
                }
            }
            catch { }
            v4.AddRange(v6);
            return v4;
        }

        public void SaveLastAddress(string address)
        {
            // Exceptions are swallowed and the result of the call is not checked, so a failed save
            // goes unreported.
            try { WritePrivateProfileString("Settings", "LastAddress", address, FilePath); } catch { }
        }
    }

    // ---------------------------------------------------------------
    // Minimal UDP DNS client. Every lookup gets a new UDP socket and
    // a new transaction id, so responses are never mixed up even
    // when many queries are in flight at the same time.
    // ---------------------------------------------------------------
    class DnsResult
    {
        /// <summary>
        /// A result that never got a reply or an error still reads as a timeout.
        /// </summary>
        public DnsStatus Status = DnsStatus.Timeout;
        public int RCode;
        public List<IPAddress> A = new List<IPAddress>();
        public List<string> Txt = new List<string>();
        public IPAddress Server;
        public string Error = "";
        /// <summary>
        /// Covers the whole call, including every retry and server that was tried.
        /// </summary>
        public long Milliseconds;
    }

    static class DnsClient
    {
        public const ushort TypeA = 1;
        public const ushort TypeTXT = 16;

        /// <summary>
        /// Seeded from the tick count and incremented atomically, so queries running in parallel
        /// get different ids. The cast to ushort keeps only the low 16 bits.
        /// </summary>
        private static int nextId = Environment.TickCount;

        /// <summary>
        /// Sends the same packet up to (retries + 1) * min(servers, 2) times. With Retries=1 and
        /// two servers that is 4 sends, so the worst case is about 4 * timeout.
        /// </summary>
        public static DnsResult Query(string name, ushort qtype, IList<IPAddress> servers, int timeout, int retries)
        {
            var result = new DnsResult();
            Stopwatch watch = Stopwatch.StartNew();
            if (servers == null || servers.Count == 0)
            {
                result.Status = DnsStatus.Error; result.Error = "No DNS server available";
                return result;
            }
            ushort id = (ushort)Interlocked.Increment(ref nextId);
            // This is outside the try, so a name with an empty or over-long label throws
            // ArgumentException to the caller.
            byte[] query = BuildQuery(id, name, qtype);

            // use at most the first two servers, each one on every attempt
            int servercount = Math.Min(servers.Count, 2);
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                for (int si = 0; si < servercount; si++)
                {
                    IPAddress server = servers[si];
                    result.Server = server;
                    try
                    {
                        // A fresh socket for each send means a late reply to an earlier attempt
                        // arrives at a closed socket and cannot be mistaken for this one.
                        using (var udp = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                        {
                            udp.SendTo(query, new IPEndPoint(server, 53));
                            var buf = new byte[4096];
                            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                            while (true)
                            {
                                // ReceiveTimeout is set to the time left before the deadline, so
                                // ignored datagrams cannot make the wait longer than timeout.
                                int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                                if (left <= 0) break;
                                udp.ReceiveTimeout = left;
                                EndPoint any = new IPEndPoint(server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                                // When the receive times out it throws a SocketException with
                                // TimedOut, which moves on to the next server or attempt.
                                int len = udp.ReceiveFrom(buf, ref any);
                                // A datagram shorter than the 12-byte header, or one with another
                                // id, is discarded and the wait goes on.
                                if (len < 12) continue;
                                int rid = (buf[0] << 8) | buf[1];
                                if (rid != id) continue;            // stray response
                                Parse(buf, len, result);
                                result.Milliseconds = watch.ElapsedMilliseconds;
                                return result;
                            }
                        }
                    }
                    catch (SocketException ex)
                    {
                        // Timeouts are not recorded. Any other socket error marks the result as
                        // Error, and that mark stays unless a later reply is parsed, but the
                        // remaining servers are still tried.
                        if (ex.SocketErrorCode != SocketError.TimedOut) { result.Status = DnsStatus.Error; result.Error = ex.Message; }
                    }
                    catch (Exception ex)
                    {
                        // Any non-socket failure ends the lookup at once without trying the
                        // remaining servers.
                        result.Status = DnsStatus.Error; result.Error = ex.Message;
                        result.Milliseconds = watch.ElapsedMilliseconds;
                        return result;
                    }
                }
            }
            if (result.Status != DnsStatus.Error) result.Status = DnsStatus.Timeout;
            result.Milliseconds = watch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Writes the 12-byte header and then the name as length-prefixed labels; for example
        /// "a.bc" becomes 01 'a' 02 'b' 'c' 00.
        /// </summary>
        private static byte[] BuildQuery(ushort id, string name, ushort qtype)
        {
            var bytes = new List<byte>(64);
            bytes.Add((byte)(id >> 8)); bytes.Add((byte)id);    // ID
            // 0x01 in the high flag byte sets only the recursion-desired bit, so the resolver does
            // the full lookup.
            bytes.Add(0x01); bytes.Add(0x00);                   // flags: standard query, recursion desired
            bytes.Add(0x00); bytes.Add(0x01);                   // QDCOUNT = 1
            bytes.Add(0x00); bytes.Add(0x00);                   // ANCOUNT
            bytes.Add(0x00); bytes.Add(0x00);                   // NSCOUNT
            bytes.Add(0x00); bytes.Add(0x00);                   // ARCOUNT
            foreach (string label in name.TrimEnd('.').Split('.'))
            {
                byte[] l = Encoding.ASCII.GetBytes(label);
                // Labels must be 1 to 63 bytes long. "a..b" has an empty middle label and throws.
                if (l.Length == 0 || l.Length > 63) throw new ArgumentException("Invalid DNS name: " + name);
                bytes.Add((byte)l.Length);
                bytes.AddRange(l);
            }
            bytes.Add(0x00);
            bytes.Add((byte)(qtype >> 8)); bytes.Add((byte)qtype);   // QTYPE
            bytes.Add(0x00); bytes.Add(0x01);                        // QCLASS = IN
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads the low four bits of the rcode, skips the question section and walks the answers.
        /// A records with 4 bytes of data and TXT records are collected, and other types are
        /// stepped over by their length.
        /// </summary>
        private static void Parse(byte[] b, int n, DnsResult r)
        {
            r.RCode = b[3] & 0x0F;
            int qdcount = (b[4] << 8) | b[5];
            int ancount = (b[6] << 8) | b[7];
            int p = 12;
            try
            {
                // Each question is a name followed by 4 bytes of type and class.
                for (int i = 0; i < qdcount; i++) { p = SkipName(b, p, n) + 4; }
                for (int i = 0; i < ancount; i++)
                {
                    p = SkipName(b, p, n);
                    // An answer's fixed part after the name is type (2), class (2), TTL (4) and
                    // data length (2), which makes 10 bytes. A truncated record stops the loop but
                    // keeps the records already read.
                    if (p + 10 > n) break;
                    int type = (b[p] << 8) | b[p + 1];
                    int rdlength = (b[p + 8] << 8) | b[p + 9];
                    p += 10;
                    if (p + rdlength > n) break;
                    if (type == TypeA && rdlength == 4)
                    {
                        r.A.Add(new IPAddress(new byte[] { b[p], b[p + 1], b[p + 2], b[p + 3] }));
                    }
                    else if (type == TypeTXT)
                    {
                        var sb = new StringBuilder();
                        int q = p, end = p + rdlength;
                        while (q < end)
                        {
                            // TXT data is a series of length-prefixed strings that are joined
                            // without a separator. A length that runs past the record is cut to
                            // fit.
                            int len = b[q++];
                            if (q + len > end) len = end - q;
                            sb.Append(Encoding.UTF8.GetString(b, q, len));
                            q += len;
                        }
                        r.Txt.Add(sb.ToString());
                    }
                    p += rdlength;
                }
            }
            catch (IndexOutOfRangeException) { }
            // The status comes from the rcode even if parsing stopped early. Only 0 and 3 are
            // treated as answers, and any other code becomes Error with its name.
            if (r.RCode == 0) r.Status = DnsStatus.Ok;
            else if (r.RCode == 3) r.Status = DnsStatus.NxDomain;
            else { r.Status = DnsStatus.Error; r.Error = "DNS error " + RCodeName(r.RCode); }
        }

        /// <summary>
        /// Returns the offset just past a name. It throws IndexOutOfRangeException if the name runs
        /// past the received length, and Parse catches that.
        /// </summary>
        private static int SkipName(byte[] b, int p, int n)
        {
            while (true)
            {
                if (p >= n) throw new IndexOutOfRangeException();
                int len = b[p];
                if (len == 0) return p + 1;
                // A compression pointer is 2 bytes and always ends the name, so the target it
                // points to is never followed.
                if ((len & 0xC0) == 0xC0) return p + 2;   // compression pointer
                p += len + 1;
            }
        }

        public static string RCodeName(int rcode)
        {
            switch (rcode)
            {
                case 0: return "NOERROR";
                case 1: return "FORMERR";
                case 2: return "SERVFAIL";
                case 3: return "NXDOMAIN";
                case 4: return "NOTIMP";
                case 5: return "REFUSED";
                default: return "RCODE " + rcode;
            }
        }

        public static string ReverseName(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                return b[3] + "." + b[2] + "." + b[1] + "." + b[0];
            }
            var sb = new StringBuilder();
            for (int i = b.Length - 1; i >= 0; i--)
            {
                sb.Append((b[i] & 0x0F).ToString("x")).Append('.');
                sb.Append((b[i] >> 4).ToString("x")).Append('.');
            }
            return sb.ToString().TrimEnd('.');
        }
    }

    // ---------------------------------------------------------------
    class ListEntry
    {
        /// <summary>
        /// Item is the list row that shows this zone. Text and Details hold the rendered result.
        /// </summary>
        public string Zone;
        public ListViewItem Item;
        public string Text = "";
        public string Details = "";
        public CheckState State;
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case CheckState.Checking: return "Checking...";
                    case CheckState.NotListed: return "Not listed";
                    case CheckState.Listed: return "Listed";
                    case CheckState.Timeout: return "Timeout";
                    case CheckState.Error: return "Error";
                    default: return "";
                }
            }
        }
        /// <summary>
        /// States with no mapping give Color.Empty.
        /// </summary>
        public Color StateColor
        {
            get
            {
                switch (State)
                {
                    case CheckState.Checking: return Color.FromArgb(255, 210, 60);
                    case CheckState.NotListed: return Color.FromArgb(60, 180, 75);
                    case CheckState.Listed: return Color.FromArgb(220, 40, 40);
                    case CheckState.Timeout: return Color.FromArgb(205, 205, 205);
                    case CheckState.Error: return Color.FromArgb(255, 140, 0);
                    default: return Color.Empty;
                }
            }
        }
    }

    class BufferedListView : ListView
    {
        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to switch it on and cut
        /// flicker while rows are updated often.
        /// </summary>
        public BufferedListView() { DoubleBuffered = true; }
    }

    class HelpButton : Button
    {
        /// <summary>
        /// hover and down pick the gradient colours, and each mouse event calls Invalidate to
        /// redraw with the new state.
        /// </summary>
        private bool hover, down;
        public HelpButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TabStop = true;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// down is cleared on leave as well, so a drag off the button does not leave it drawn as
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The parent's colour is painted under the circle so the corners outside it look
            // transparent.
            g.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Inset by 1 and made 3 pixels smaller, so the ellipse and its 1-pixel outline stay
            // inside the client area.
            Rectangle rect = new Rectangle(1, 1, Width - 3, Height - 3);
            Color c1 = down ? Color.FromArgb(0, 90, 170) : (hover ? Color.FromArgb(60, 160, 240) : Color.FromArgb(30, 140, 230));
            Color c2 = down ? Color.FromArgb(0, 70, 140) : Color.FromArgb(0, 100, 200);
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, c1, c2, 90f))
                g.FillEllipse(brush, rect);
            using (var pen = new Pen(Color.FromArgb(0, 70, 150), 1f))
                g.DrawEllipse(pen, rect);
            if (Focused && ShowFocusCues)
            {
                Rectangle f = Rectangle.Inflate(rect, -3, -3);
                using (var pen = new Pen(Color.White, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                    g.DrawEllipse(pen, f);
            }
            // The glyph height is 42% of the button height; a 24-pixel button gets a font of about
            // 10 pixels.
            using (var font = new Font("Segoe UI", Height * 0.42f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("?", font, Brushes.White, new RectangleF(rect.X, rect.Y + 1, rect.Width, rect.Height), sf);
        }
    }
}
