using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WelreVan
{
    internal enum VpnState { Off, Connecting, On, Error }

    // Туннель через ядро sing-box
    internal class Vpn
    {
        readonly Settings s;
        readonly object gate = new object();
        /// <summary>
        /// Bumped by every Connect and Disconnect under gate; a worker whose attempt is no longer
        /// current neither starts a core nor changes State.
        /// </summary>
        int attempt;
        Process core;

        public VpnState State { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Raised on any thread, only when State changes.
        /// </summary>
        public event EventHandler Changed;

        public Vpn(Settings settings)
        {
            s = settings;
        }

        public void Connect()
        {
            int my;
            lock (gate) my = ++attempt;
            Set(my, VpnState.Connecting, null);
            new Thread(delegate() { Run(my); }) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            int my;
            Process p;
            lock (gate)
            {
                my = ++attempt;
                p = core;
                core = null;
            }
            Stop(p);
            Set(my, VpnState.Off, null);
        }

        void Run(int my)
        {
            Process p;
            try
            {
                // A connect may come before RefreshAccount has registered this device.
                var api = new Api(s);
                api.EnsureAccount();
                var cfg = api.Config(s.Node);
                if (s.SplitMode == "only")
                {
                    // Only the chosen programs go through the tunnel; all other traffic goes direct.
                    object route;
                    var r = cfg.TryGetValue("route", out route) && route is Dictionary<string, object> ? (Dictionary<string, object>)route : new Dictionary<string, object>();
                    r["rules"] = new object[] { new Dictionary<string, object> { { "process_name", s.SplitApps }, { "outbound", "proxy" } } };
                    r["final"] = "direct";
                    cfg["route"] = r;
                }
                string file = Path.Combine(Settings.Dir, "config.json");
                // sing-box.exe ships beside WelreVan.exe; elsewhere the core is looked up on PATH.
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
                lock (gate)
                {
                    if (my != attempt) return;
                    Directory.CreateDirectory(Settings.Dir);
                    File.WriteAllText(file, Api.Json.Serialize(cfg));
                    p = core = Process.Start(new ProcessStartInfo(File.Exists(exe) ? exe : "sing-box", "run -c \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true });
                }
            }
            catch (Exception ex)
            {
                Set(my, VpnState.Error, ex.Message);
                return;
            }
            using (p)
            {
                // A core that ends within its first moments, or later while On, gives Error unless
                // Disconnect stopped it.
                if (!p.WaitForExit(1500))
                {
                    Set(my, VpnState.On, null);
                    p.WaitForExit();
                }
                Set(my, VpnState.Error, "ядро завершилось с кодом " + p.ExitCode);
            }
        }

        static void Stop(Process p)
        {
            if (p == null) return;
            // The core may have ended, and Run disposed it, already.
            try { p.Kill(); p.WaitForExit(); }
            catch (InvalidOperationException) { }
        }

        void Set(int my, VpnState st, string error)
        {
            lock (gate)
            {
                if (my != attempt || State == st) return;
                State = st;
                Error = error;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
