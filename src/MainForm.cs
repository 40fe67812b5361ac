using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DNSBLCheck
{
    // ---------------------------------------------------------------
    // Main window: one address, one row per blacklist zone. The
    // lookups run on worker threads, at most MaxParallel at a time,
    // and every row is updated as soon as its answer comes.
    // ---------------------------------------------------------------
    class MainForm : Form
    {
        private readonly Config cfg;
        private readonly string startAddress;
        private readonly List<ListEntry> entries = new List<ListEntry>();
        private readonly TextBox addressBox = new TextBox();
        private readonly Button checkButton = new Button();
        private readonly HelpButton helpButton = new HelpButton();
        private readonly BufferedListView list = new BufferedListView();
        private readonly Label status = new Label();
        private volatile bool closed;
        private int pending;

        public MainForm(string address)
        {
            cfg = Config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DNSBLCheck.ini"));
            startAddress = address;

            Text = "DNSBL Check";
            ClientSize = new Size(760, 420);
            MinimumSize = new Size(420, 240);

            var top = new Panel { Dock = DockStyle.Top, Size = new Size(ClientSize.Width, 40) };
            var label = new Label { Text = "IP address:", AutoSize = true, Location = new Point(10, 12) };
            addressBox.Text = address ?? cfg.LastAddress;
            addressBox.SetBounds(90, 9, 480, 23);
            addressBox.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
            checkButton.Text = "Check";
            checkButton.SetBounds(580, 8, 120, 25);
            checkButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            checkButton.Click += delegate { Check(); };
            helpButton.SetBounds(715, 6, 28, 28);
            helpButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            helpButton.Click += delegate { ShowHelp(); };
            top.Controls.AddRange(new Control[] { label, addressBox, checkButton, helpButton });

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Columns.Add("Blacklist", 200);
            list.Columns.Add("State", 90);
            list.Columns.Add("Result", 140);
            list.Columns.Add("Details", 310);
            foreach (string zone in cfg.Blacklists)
            {
                var entry = new ListEntry { Zone = zone, Item = new ListViewItem(new string[] { zone, "", "", "" }) };
                entry.Item.UseItemStyleForSubItems = false;
                entries.Add(entry);
                list.Items.Add(entry.Item);
            }

            status.Dock = DockStyle.Bottom;
            status.Height = 24;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Text = ServerText();

            Controls.AddRange(new Control[] { list, top, status });
            AcceptButton = checkButton;
        }

        private string ServerText()
        {
            return "DNS server: " + (cfg.DnsServers.Count > 0 ? string.Join(", ", cfg.DnsServers) : "none") +
                   (cfg.DnsServersFromIni ? " (from DNSBLCheck.ini)" : " (of this computer)");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startAddress != null) Check();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            closed = true;
            base.OnFormClosed(e);
        }

        // ---------------------------------------------------------------
        private void Check()
        {
            string address = addressBox.Text.Trim();
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
            {
                MessageBox.Show(this, "\"" + address + "\" is not an IPv4 or IPv6 address.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            cfg.SaveLastAddress(address);
            checkButton.Enabled = false;
            foreach (ListEntry entry in entries)
            {
                entry.State = CheckState.Checking;
                entry.Text = entry.Details = "";
                ShowEntry(entry);
            }
            status.Text = "Checking " + address + " on " + entries.Count + " lists...   " + ServerText();
            pending = entries.Count;
            if (pending == 0) Done(ip);

            int next = -1;
            for (int w = 0; w < Math.Min(cfg.MaxParallel, entries.Count); w++)
            {
                var worker = new Thread(delegate ()
                {
                    int i;
                    while (!closed && (i = Interlocked.Increment(ref next)) < entries.Count)
                    {
                        ListEntry entry = entries[i];
                        Lookup(ip, entry);
                        Post(delegate
                        {
                            ShowEntry(entry);
                            if (--pending == 0) Done(ip);
                        });
                    }
                });
                worker.IsBackground = true;
                worker.Start();
            }
        }

        private void Lookup(IPAddress ip, ListEntry entry)
        {
            string name = DnsClient.ReverseName(ip) + "." + entry.Zone;
            DnsResult r = DnsClient.Query(name, DnsClient.TypeA, cfg.DnsServers, cfg.Timeout, cfg.Retries);
            string details = "";
            if (r.Status == DnsStatus.Ok && r.A.Count > 0)
            {
                entry.State = CheckState.Listed;
                entry.Text = string.Join(", ", r.A);
                DnsResult txt = DnsClient.Query(name, DnsClient.TypeTXT, cfg.DnsServers, cfg.Timeout, cfg.Retries);
                if (txt.Txt.Count > 0) details = string.Join(" ", txt.Txt) + "   ";
            }
            else if (r.Status == DnsStatus.Ok || r.Status == DnsStatus.NxDomain)
                entry.State = CheckState.NotListed;
            else if (r.Status == DnsStatus.Timeout)
                entry.State = CheckState.Timeout;
            else
            {
                entry.State = CheckState.Error;
                entry.Text = r.Error;
            }
            entry.Details = details + "(" + r.Server + ", " + r.Milliseconds + " ms)";
        }

        // runs code on the UI thread; nothing once the window is gone
        private void Post(MethodInvoker code)
        {
            if (closed) return;
            try { BeginInvoke(code); }
            catch (InvalidOperationException) { }
        }

        private void ShowEntry(ListEntry entry)
        {
            entry.Item.SubItems[1].Text = entry.StateText;
            entry.Item.SubItems[1].BackColor = entry.StateColor;
            entry.Item.SubItems[2].Text = entry.Text;
            entry.Item.SubItems[3].Text = entry.Details;
        }

        private void Done(IPAddress ip)
        {
            int listed = 0, timeouts = 0, errors = 0;
            foreach (ListEntry entry in entries)
            {
                if (entry.State == CheckState.Listed) listed++;
                else if (entry.State == CheckState.Timeout) timeouts++;
                else if (entry.State == CheckState.Error) errors++;
            }
            string summary = ip + " is listed on " + listed + " of " + entries.Count + " lists";
            if (timeouts > 0) summary += ", " + timeouts + " timed out";
            if (errors > 0) summary += ", " + errors + " failed";
            status.Text = summary + ".   " + ServerText();
            checkButton.Enabled = true;
        }

        private void ShowHelp()
        {
            MessageBox.Show(this,
                "DNSBL Check asks the DNS blacklists (DNSBL) whether one IPv4 or IPv6 address is listed, " +
                "all lists at once, and shows per list the answer and the list's reason.\r\n\r\n" +
                "Settings are read from " + cfg.FilePath + ":\r\n" +
                "[Settings]: Timeout (ms per query), Retries, MaxParallel, DnsServer (empty = the DNS servers " +
                "of this computer) and LastAddress.\r\n" +
                "[Blacklists]: one DNSBL zone per line; a line starting with ; or # is disabled.\r\n\r\n" +
                "Checking... (yellow): the query is under way.\r\n" +
                "Listed (red): the list holds the address; its codes and reason are shown.\r\n" +
                "Not listed (green): the list does not hold the address.\r\n" +
                "Timeout (grey): the DNS server did not answer in time.\r\n" +
                "Error (orange): the DNS server answered with an error, e.g. REFUSED.",
                "DNSBL Check - Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
