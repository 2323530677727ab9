// Stand-in for WelreVan's account server, which can't be had here: a small in-memory server on
// 127.0.0.1 that speaks the protocol of src/Api.cs. It is billing: a new account is unpaid (free
// tier, no premium days) and it holds no promo code; only a test's own AddCode adds one.
// Start: mono AccountServer.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AccountServer
{
    public class Server
    {
        // key, name, host
        static readonly string[][] Free = { new[] { "nl-free", "Нидерланды · бесплатный", "nl-free.welrevan.test" }, new[] { "de-free", "Германия · бесплатный", "de-free.welrevan.test" } };
        static readonly string[][] Premium = { new[] { "fi-1", "Финляндия", "fi-1.welrevan.test" }, new[] { "se-1", "Швеция", "se-1.welrevan.test" } };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        readonly HttpListener listener = new HttpListener();
        /// <summary>token → end of paid time</summary>
        readonly Dictionary<string, DateTime> accounts = new Dictionary<string, DateTime>();
        /// <summary>promo code → days; a code is spent once</summary>
        readonly Dictionary<string, int> codes = new Dictionary<string, int>();

        public Server(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(delegate() { while (Serve()) { } }) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new Server(int.Parse(args[0]));
            Console.WriteLine("account server stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void AddCode(string code, int days)
        {
            lock (accounts) codes[code] = days;
        }

        public void Stop()
        {
            listener.Close();
        }

        bool Serve()
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); }
            catch (Exception) { return false; }
            int code = 200;
            object body;
            string token = (c.Request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            string q = c.Request.QueryString["tier"] ?? c.Request.QueryString["node"];
            lock (accounts)
            {
                string path = c.Request.Url.AbsolutePath.Trim('/');
                if (path == "register")
                {
                    token = Guid.NewGuid().ToString();
                    accounts[token] = DateTime.UtcNow;
                    body = new Dictionary<string, object> { { "token", token } };
                }
                else if (!accounts.ContainsKey(token)) { code = 401; body = Error("Устройство не зарегистрировано"); }
                else if (path == "status") body = Status(token);
                else if (path == "servers")
                    body = new Dictionary<string, object> { { "servers", (q == "premium" ? Premium : Free).Select(n => new Dictionary<string, object> { { "key", n[0] }, { "name", n[1] } }) } };
                else if (path == "promo")
                {
                    string promo = (string)Json.Deserialize<Dictionary<string, object>>(new StreamReader(c.Request.InputStream).ReadToEnd())["code"];
                    int days;
                    if (!codes.TryGetValue(promo, out days)) { code = 400; body = Error("Код не найден или уже использован"); }
                    else
                    {
                        codes.Remove(promo);
                        accounts[token] = (accounts[token] > DateTime.UtcNow ? accounts[token] : DateTime.UtcNow).AddDays(days);
                        var st = Status(token);
                        st["added_days"] = days;
                        body = st;
                    }
                }
                else if (path == "config")
                {
                    bool premium = (bool)Status(token)["premium"];
                    var n = q == "auto" ? (premium ? Premium : Free)[0] : Free.Concat(Premium).FirstOrDefault(x => x[0] == q);
                    if (n == null) { code = 404; body = Error("Сервер не найден"); }
                    else if (!premium && Premium.Contains(n)) { code = 403; body = Error("Этот сервер доступен только с подпиской Premium"); }
                    else body = Config(n[2], token);
                }
                else { code = 404; body = Error("Нет такого запроса"); }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
            return true;
        }

        Dictionary<string, object> Status(string token)
        {
            int left = Math.Max(0, (int)Math.Ceiling((accounts[token] - DateTime.UtcNow).TotalDays));
            return new Dictionary<string, object> { { "active", true }, { "premium", left > 0 }, { "days_left", left }, { "pay_ref", "ref-" + token.GetHashCode().ToString("x8") } };
        }

        static Dictionary<string, object> Error(string text)
        {
            return new Dictionary<string, object> { { "error", text } };
        }

        /// <summary>A sing-box config: a tun inbound, the node as outbound "proxy", and "direct".</summary>
        static object Config(string host, string token)
        {
            return new Dictionary<string, object>
            {
                { "inbounds", new[] { new Dictionary<string, object> { { "type", "tun" }, { "tag", "tun-in" }, { "auto_route", true } } } },
                { "outbounds", new[] {
                    new Dictionary<string, object> { { "type", "vless" }, { "tag", "proxy" }, { "server", host }, { "server_port", 443 }, { "uuid", token } },
                    new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } } } },
                { "route", new Dictionary<string, object> { { "auto_detect_interface", true }, { "final", "proxy" } } }
            };
        }
    }
}
