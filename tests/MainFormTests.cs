using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WelreVan;
using Xunit;

/// <summary>
/// Each test starts MainForm as Program does, on its own UI thread, against the account server
/// stand-in and stubs/sing-box, with the settings folder in a temp folder.
/// </summary>
public class MainFormTests : IDisposable
{
    static readonly string Home = Path.Combine(Path.GetTempPath(), "welrevan-tests");
    static readonly string SettingsFile = Path.Combine(Home, "WelreVan", "settings.json");
    readonly AccountServer.Server server;
    readonly int port;
    MainForm form;

    static MainFormTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public MainFormTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        server = new AccountServer.Server(port);
        if (Directory.Exists(Path.GetDirectoryName(SettingsFile))) Directory.Delete(Path.GetDirectoryName(SettingsFile), true);
        Write("");
    }

    public void Dispose()
    {
        if (form != null && !form.IsDisposed) Exit();
        server.Stop();
    }

    void Write(string extra)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllText(SettingsFile, "{\"ApiUrl\":\"http://127.0.0.1:" + port + "/\"" + extra + "}");
    }

    void Start()
    {
        var shown = new ManualResetEvent(false);
        var ui = new Thread(delegate()
        {
            form = new MainForm(Settings.Load());
            form.Shown += delegate { shown.Set(); };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(20000));
    }

    T On<T>(Func<T> f) { return (T)form.Invoke(f); }
    void On(Action a) { form.Invoke(a); }

    T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    string Sub { get { return On(() => Field<Label>(form, "subLabel").Text); } }
    string Status { get { return On(() => Field<Label>(form, "statusLabel").Text); } }
    string[] Servers { get { return On(() => Field<ComboBox>(form, "servers").Items.Cast<string>().ToArray()); } }
    Process Core { get { return Field<Process>(Field<Vpn>(form, "vpn"), "core"); } }
    string Config { get { return File.ReadAllText(Path.Combine(Home, "WelreVan", "config.json")); } }

    void Until(Func<bool> ok)
    {
        for (int i = 0; i < 200 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok(), form == null || form.IsDisposed ? "" : Sub + " / " + Status);
    }

    /// <summary>A killed core is reaped at once, so its /proc entry goes.</summary>
    static bool Running(int pid)
    {
        Thread.Sleep(200);
        return Directory.Exists("/proc/" + pid);
    }

    static Control Find(Control root, string text)
    {
        return Find(root, c => c.Text == text);
    }

    static Control Find(Control root, Func<Control, bool> match)
    {
        if (match(root)) return root;
        foreach (Control c in root.Controls)
        {
            var f = Find(c, match);
            if (f != null) return f;
        }
        return null;
    }

    void Exit()
    {
        On(delegate { Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Выход").PerformClick(); });
    }

    /// <summary>Clicks a button of the main window that opens a modal dialog, and returns the dialog.</summary>
    Form Open(string button, string title)
    {
        form.BeginInvoke(new Action(delegate { ((Button)Find(form, button)).PerformClick(); }));
        Form f = null;
        Until(() => (f = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title && x.Visible))) != null);
        return f;
    }

    void ClickPower()
    {
        On(delegate { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field<Control>(form, "power"), new object[] { EventArgs.Empty }); });
    }

    [Fact]
    public void StartShowsFreeTierServersAndKeepsPayRefForTheBuyLink()
    {
        Start();
        Assert.Equal("Не подключено", Status);
        Assert.Equal("Подключить", On(() => Field<Control>(form, "power").Text));
        Assert.Equal("Авто (самый быстрый)", Servers[0]);
        Until(() => Sub == "Бесплатный тариф · скорость ограничена");
        Assert.Equal(new[] { "Авто (самый быстрый)", "Нидерланды · бесплатный", "Германия · бесплатный" }, Servers);
        string token = Settings.Load().Token;
        Assert.False(string.IsNullOrEmpty(token));
        Assert.Equal("ref-" + token.GetHashCode().ToString("x8"), On(() => Field<string>(form, "payRef")));
    }

    [Fact]
    public void UserCloseHidesToTrayOnceAndExitDropsTheTunnel()
    {
        Start();
        ClickPower();
        Until(() => Status == "Подключено — трафик защищён");
        int core = Core.Id;
        On(delegate { form.Close(); });
        Assert.False(On(() => form.Visible));
        Assert.True(Settings.Load().TrayHintShown);
        File.Delete(SettingsFile);
        On(delegate { form.Show(); form.Close(); });
        Assert.False(File.Exists(SettingsFile));

        Exit();
        Until(() => form.IsDisposed);
        Assert.False(Running(core));
    }

    [Fact]
    public void PromoCodeGivesPremiumAndUnknownCodeIsRefused()
    {
        server.AddCode("FOX30", 30);
        Start();
        Until(() => Sub == "Бесплатный тариф · скорость ограничена");

        var prompt = Open("Ввести код", "Код активации");
        On(delegate { prompt.Controls.OfType<TextBox>().First().Text = "FOX30"; });
        Assert.Equal("Готово! Добавлено дней: 30", CloseMessage(prompt));
        Until(() => Sub == "Premium · осталось дней: 30");
        Until(() => Servers.SequenceEqual(new[] { "Авто (самый быстрый)", "Финляндия", "Швеция" }));

        prompt = Open("Ввести код", "Код активации");
        On(delegate { prompt.Controls.OfType<TextBox>().First().Text = "NOPE"; });
        Assert.Equal("Код не найден или уже использован", CloseMessage(prompt));
    }

    /// <summary>Presses the prompt's OK, then reads and closes the message box that follows.</summary>
    string CloseMessage(Form prompt)
    {
        On(delegate { ((Button)Find(prompt, "Активировать")).PerformClick(); });
        Form box = null;
        Until(() => (box = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "WelreVan" && x != form && x.Visible))) != null);
        string text = On(() => Field<string>(box, "msgbox_text"));
        On(delegate { box.Close(); });
        return text;
    }

    [Fact]
    public void ServerDownShowsNoConnectionAndMalformedSettingsLoadAsDefaults()
    {
        server.Stop();
        Start();
        Until(() => Sub == "Нет связи с сервером");

        File.WriteAllText(SettingsFile, "{oops");
        var s = Settings.Load();
        Assert.Equal("auto", s.Node);
        Assert.Equal("https://garratro.example/vpn/api/", s.ApiUrl);
    }

    [Fact]
    public void PowerConnectsReconnectsOnServerChangeAndDisconnects()
    {
        Start();
        Until(() => Servers.Length == 3);
        ClickPower();
        Until(() => Status == "Подключено — трафик защищён");
        int first = Core.Id;
        Assert.True(Running(first));
        Assert.Contains("\"server\":\"nl-free.welrevan.test\"", Config);

        On(delegate { Field<ComboBox>(form, "servers").SelectedIndex = 2; });
        Assert.Equal("de-free", Settings.Load().Node);
        Until(() => Status == "Подключено — трафик защищён" && Core != null && Core.Id != first);
        Assert.False(Running(first));
        Assert.Contains("\"server\":\"de-free.welrevan.test\"", Config);

        int second = Core.Id;
        ClickPower();
        Assert.Equal("Не подключено", Status);
        Assert.False(Running(second));
    }

    [Fact]
    public void ConnectOnStartWithPremiumNodeOnFreeAccountShowsRefusal()
    {
        Write(",\"Node\":\"fi-1\",\"ConnectOnStart\":true");
        Start();
        Until(() => Status == "Ошибка: Этот сервер доступен только с подпиской Premium");
        Assert.Null(Core);
    }

    [Fact]
    public void AppsDialogSavesOnOkRoutesTheProgramAndCancelKeepsIt()
    {
        Start();
        ClickPower();
        Until(() => Status == "Подключено — трафик защищён");

        var apps = Open("Приложения через VPN", "Приложения через VPN");
        string name = Process.GetCurrentProcess().ProcessName + ".exe";
        On(delegate
        {
            ((RadioButton)Find(apps, "Только выбранные")).Checked = true;
            var list = (CheckedListBox)Find(apps, c => c is CheckedListBox);
            list.SetItemChecked(list.Items.IndexOf(name), true);
            ((Button)Find(apps, "OK")).PerformClick();
        });
        Assert.Equal("only", Settings.Load().SplitMode);
        Assert.Equal(new[] { name }, Settings.Load().SplitApps);
        Until(() => Config.Contains("\"process_name\":[\"" + name + "\"]") && Status == "Подключено — трафик защищён");
        Assert.Contains("\"final\":\"direct\"", Config);

        apps = Open("Приложения через VPN", "Приложения через VPN");
        On(delegate
        {
            ((RadioButton)Find(apps, "Все приложения")).Checked = true;
            ((Button)Find(apps, "Отмена")).PerformClick();
        });
        Assert.Equal("only", Settings.Load().SplitMode);
    }
}
