/*
 * Builds the main window and tray menu that drive a Vpn object and display the account state
 * fetched through Api. Buttons, the tray menu and the server list all route into Toggle,
 * ServerChanged, OpenApps and PromoDialog, while Vpn.Changed re-renders the view. Account and
 * promo requests run on background threads and post results back with BeginInvoke, where
 * ShowStatus updates `active` and payRef and SetServers rebuilds the server list. The shared
 * Settings object is changed and saved here when the node changes or the tray hint is shown. A
 * user close only hides the window; ExitApp is the path that disconnects and removes the tray
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WelreVan
{
    // Главное окно + значок в трее
    internal class MainForm : Form
    {
        /// <summary>
        /// Shared settings instance, also handed to Vpn and every Api; it is mutated here and
        /// persisted with Save.
        /// </summary>
        readonly Settings s;
        readonly Vpn vpn;
        readonly NotifyIcon tray;
        readonly Label subLabel, statusLabel;
        readonly PowerButton power;
        readonly ComboBox servers;
        readonly ToolStripMenuItem trayToggle;
        /// <summary>
        /// Parallel to servers.Items by index; after SetServers, entry 0 is always the "auto"
        /// pseudo-node.
        /// </summary>
        List<KeyValuePair<string, string>> nodes = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// active starts true so a connect attempt is allowed before the account reply arrives;
        /// fillingServers mutes ServerChanged while SetServers repopulates the combo box.
        /// </summary>
        bool active = true, exiting, fillingServers;
        /// <summary>
        /// Referral code from the account reply, kept only when non-empty and appended URL-escaped
        /// to the purchase link.
        /// </summary>
        string payRef;

        public MainForm(Settings settings)
        {
            s = settings;
            vpn = new Vpn(s);

            Text = "WelreVan";
            Icon = new Icon(typeof(MainForm).Assembly.GetManifestResourceStream("WelreVan.fox.ico") ?? throw new Exception("icon"));
            BackColor = Theme.Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(400, 640);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // заголовок
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // подзаголовок
            // The power button row takes all height left over by the auto-sized rows.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // кнопка питания
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // статус
            for (int i = 0; i < 6; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(new Label
            {
                Text = "WelreVan",
                Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                AutoSize = true
            });
            subLabel = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(3, 4, 3, 0) };
            root.Controls.Add(subLabel);

            power = new PowerButton { Dock = DockStyle.Fill, MinimumSize = new Size(200, 200) };
            power.Click += delegate { Toggle(); };
            root.Controls.Add(power);

            statusLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 44,
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = Theme.Muted
            };
            root.Controls.Add(statusLabel);

            root.Controls.Add(new Label { Text = "Сервер", ForeColor = Theme.Muted, AutoSize = true });
            servers = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Card,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F),
                Margin = new Padding(0, 4, 0, 6)
            };
            servers.SelectedIndexChanged += delegate { ServerChanged(); };
            root.Controls.Add(servers);

            root.Controls.Add(Theme.Button("Приложения через VPN", delegate { OpenApps(); }));

            var row = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Height = 56, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var buy = Theme.Button("Купить подписку", delegate
            {
                OpenUrl("https://garratro.example/vpn/" + (payRef != null ? "?ref=" + Uri.EscapeDataString(payRef) : "") + "#prices");
            });
            buy.Margin = new Padding(0, 6, 6, 6);
            var promo = Theme.Button("Ввести код", delegate { PromoDialog(); });
            promo.Margin = new Padding(6, 6, 0, 6);
            row.Controls.Add(buy, 0, 0);
            row.Controls.Add(promo, 1, 0);
            root.Controls.Add(row);

            var privacy = new LinkLabel
            {
                Text = "Политика конфиденциальности",
                AutoSize = true,
                LinkColor = Theme.Muted,
                ActiveLinkColor = Theme.Accent,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 8, 0, 0)
            };
            privacy.LinkClicked += delegate { OpenUrl("https://garratro.example/vpn/privacy.html"); };
            root.Controls.Add(privacy);

            // трей
            var menu = new ContextMenuStrip();
            // Kept as a field so Render can flip its caption with the connection state.
            trayToggle = new ToolStripMenuItem("Подключить", null, delegate { Toggle(); });
            menu.Items.Add(new ToolStripMenuItem("Открыть", null, delegate { ShowWindow(); }));
            menu.Items.Add(trayToggle);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Выход", null, delegate { ExitApp(); }));
            // The tray icon is visible from the start and is hidden only on the final path of
            // OnFormClosing.
            tray = new NotifyIcon { Icon = Icon, Text = "WelreVan", Visible = true, ContextMenuStrip = menu };
            tray.MouseClick += delegate(object snd, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) ShowWindow();
            };

            // BeginInvoke queues Render on the UI thread, whichever thread raises Changed.
            vpn.Changed += delegate { BeginInvoke(new Action(Render)); };

            Render();
            // Fills the list with just the Auto entry so the combo box is usable before the server
            // list loads; fillingServers keeps a saved non-auto node from being overwritten.
            SetServers(new List<KeyValuePair<string, string>>());
            // Deferred to Shown so the window handle exists for the BeginInvoke calls; a
            // ConnectOnStart toggle runs while active is still its initial true.
            Shown += delegate
            {
                RefreshAccount();
                if (s.ConnectOnStart) Toggle();
            };
        }

        /// <summary>
        /// Maps VpnState onto the power button flags, status text and colour, and tray captions;
        /// Connecting counts as connected for the captions, so a click then cancels.
        /// </summary>
        void Render()
        {
            VpnState st = vpn.State;
            power.Active = st == VpnState.On;
            power.Busy = st == VpnState.Connecting;
            power.Text = (st == VpnState.On || st == VpnState.Connecting) ? "Отключить" : "Подключить";
            power.Invalidate();

            statusLabel.ForeColor = st == VpnState.Error ? Theme.Error : Theme.Muted;
            statusLabel.Text =
                st == VpnState.On ? "Подключено — трафик защищён" :
                st == VpnState.Connecting ? "Подключение…" :
                st == VpnState.Error ? "Ошибка: " + vpn.Error :
                                       "Не подключено";
            trayToggle.Text = (st == VpnState.On || st == VpnState.Connecting) ? "Отключить" : "Подключить";
            tray.Text = st == VpnState.On ? "WelreVan — подключено" : "WelreVan — отключено";
        }

        void RefreshAccount()
        {
            // Network calls run on a background thread so the window stays responsive;
            // IsBackground keeps it from holding the process open.
            new Thread(delegate()
            {
                try
                {
                    var api = new Api(s);
                    var st = api.EnsureAccount();
                    // Uses "premium" when present, otherwise falls back to "active"; a missing or
                    // non-bool value throws and lands in the offline branch below.
                    bool premium = st.ContainsKey("premium") ? (bool)st["premium"] : (bool)st["active"];
                    List<KeyValuePair<string, string>> list = null;
                    // A failed server list request is ignored, so the combo box keeps its current
                    // entries.
                    try { list = api.Servers(premium ? "premium" : "free"); } catch { }

                    BeginInvoke(new Action(delegate
                    {
                        ShowStatus(st);
                        if (list != null) SetServers(list);
                    }));
                }
                catch (Exception)
                {
                    // Any failure in EnsureAccount or parsing shows the offline text; active keeps
                    // its previous value.
                    BeginInvoke(new Action(delegate
                    {
                        subLabel.Text = "Нет связи с сервером";
                        subLabel.ForeColor = Theme.Muted;
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Must run on the UI thread. Example: {active: true, days_left: 12} with no "premium" key
        /// gives premium = true and shows "Premium · осталось дней: 12"; premium false with active
        /// true shows the free tier; active false shows the expired text in the error colour.
        /// </summary>
        void ShowStatus(Dictionary<string, object> st)
        {
            object pr;
            if (st.TryGetValue("pay_ref", out pr))
            {
                string r = pr as string;
                if (!string.IsNullOrEmpty(r)) payRef = r;
            }
            active = (bool)st["active"];
            bool premium = st.ContainsKey("premium") ? (bool)st["premium"] : active;
            // Convert.ToInt32 accepts whichever boxed numeric type the JSON reader produced.
            int left = Convert.ToInt32(st["days_left"]);
            subLabel.Text = premium ? String.Format("Premium · осталось дней: {0}", left)
                          : active  ? "Бесплатный тариф · скорость ограничена"
                                    : "Подписка закончилась";
            subLabel.ForeColor = premium ? Theme.Accent : (active ? Theme.Muted : Theme.Error);
        }

        void SetServers(List<KeyValuePair<string, string>> list)
        {
            // Clearing and reselecting items fires SelectedIndexChanged; the flag stops those
            // events from saving and reconnecting.
            fillingServers = true;
            nodes = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("auto", "Авто (самый быстрый)") };
            nodes.AddRange(list);
            servers.Items.Clear();
            foreach (var n in nodes) servers.Items.Add(n.Value);
            // FindIndex returns -1 when the saved node is not listed, and Math.Max turns that into
            // 0. For example, s.Node = "de1" missing from the list selects Auto without changing
            // s.Node.
            servers.SelectedIndex = Math.Max(0, nodes.FindIndex(delegate(KeyValuePair<string, string> n) { return n.Key == s.Node; }));
            fillingServers = false;
        }

        void ServerChanged()
        {
            // Ignores programmatic changes during SetServers and the -1 index of an empty
            // selection.
            if (fillingServers || servers.SelectedIndex < 0) return;
            string key = nodes[servers.SelectedIndex].Key;
            // Re-selecting the current node does nothing; a new node is saved and, if connected,
            // applied by reconnecting.
            if (key == s.Node) return;
            s.Node = key;
            s.Save();
            Reconnect();
        }

        void Reconnect()
        {
            // Only an active tunnel is restarted; Off, Connecting and Error are left alone.
            if (vpn.State != VpnState.On) return;
            vpn.Disconnect();
            vpn.Connect();
        }

        void Toggle()
        {
            // Connecting is treated like On, so a click during an attempt cancels it.
            if (vpn.State == VpnState.On || vpn.State == VpnState.Connecting)
            {
                vpn.Disconnect();
                return;
            }
            // With no active subscription the click opens the activation dialog instead of
            // connecting.
            if (!active)
            {
                PromoDialog();
                return;
            }
            vpn.Connect();
        }

        void OpenApps()
        {
            using (var f = new AppsForm(s))
            {
                // Only an OK result triggers a reconnect, and Reconnect itself does nothing unless
                // connected.
                if (f.ShowDialog(this) == DialogResult.OK) Reconnect();
            }
        }

        void PromoDialog()
        {
            // Prompt returns null on cancel, so cancel and blank input both end here.
            string code = Prompt.Show(this, "Код активации", "Введите код активации, чтобы продлить подписку.");
            if (string.IsNullOrWhiteSpace(code)) return;

            new Thread(delegate()
            {
                string msg;
                try
                {
                    // Prompt already upper-cases the input; Trim drops surrounding spaces.
                    var r = new Api(s).Promo(code.Trim());
                    // The status update is queued to the UI thread, and RefreshAccount then
                    // refetches the account and a server list that may now belong to a different
                    // tier.
                    BeginInvoke(new Action(delegate { ShowStatus(r); }));
                    msg = String.Format("Готово! Добавлено дней: {0}", r["added_days"]);
                    RefreshAccount();
                }
                catch (Exception ex)
                {
                    // The exception text is shown to the user as-is.
                    msg = ex.Message;
                }
                // Both success and failure end with a single message box on the UI thread.
                BeginInvoke(new Action(delegate { MessageBox.Show(this, msg, "WelreVan"); }));
            }) { IsBackground = true }.Start();
        }

        static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the default browser; any launch failure is
            // swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        void ShowWindow()
        {
            // Restores the window from hidden or minimized and brings it to the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing with the window's close button only hides to the tray; ExitApp and non-user
            // reasons such as Windows shutdown fall through to a real close.
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                // The balloon is shown once per settings file, as the flag is persisted.
                if (!s.TrayHintShown)
                {
                    tray.ShowBalloonTip(4000, "WelreVan работает в фоне",
                        "Значок в трее: открыть окно или выключить VPN. Полный выход — правой кнопкой → «Выход».", ToolTipIcon.Info);
                    s.TrayHintShown = true;
                    s.Save();
                }
                return;
            }
            // On a real close the tunnel is torn down and the tray icon hidden so it does not
            // linger after exit.
            vpn.Disconnect();
            tray.Visible = false;
            base.OnFormClosing(e);
        }

        void ExitApp()
        {
            // Setting exiting first makes OnFormClosing proceed even though Close counts as a user
            // close.
            exiting = true;
            Close();
        }
    }

    // Простое окно ввода кода активации
    internal static class Prompt
    {
        /// <summary>
        /// Modal dialog that returns the text box contents on OK, with Enter as the accept key, and
        /// null on Cancel, Escape or closing the window; CharacterCasing makes the text upper case
        /// as it is typed.
        /// </summary>
        public static string Show(IWin32Window owner, string title, string text)
        {
            using (var f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(360, 150);
                f.BackColor = Theme.Bg;
                f.ForeColor = Color.White;
                f.Font = new Font("Segoe UI", 10F);
                f.AutoScaleMode = AutoScaleMode.Dpi;

                var lbl = new Label { Text = text, Left = 16, Top = 14, Width = 330, Height = 40 };
                var box = new TextBox { Left = 16, Top = 58, Width = 328, CharacterCasing = CharacterCasing.Upper, BackColor = Theme.Card, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                var ok = new Button { Text = "Активировать", Left = 160, Top = 100, Width = 110, Height = 32, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent };
                var cancel = new Button { Text = "Отмена", Left = 276, Top = 100, Width = 70, Height = 32, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card };
                ok.FlatAppearance.BorderSize = cancel.FlatAppearance.BorderSize = 0;

                f.Controls.AddRange(new Control[] { lbl, box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
