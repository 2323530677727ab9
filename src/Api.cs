using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Script.Serialization;

namespace WelreVan
{
    // Запросы к серверу аккаунтов
    internal class Api
    {
        /// <summary>
        /// Used for settings.json and every request; its dictionaries hold bool, int/long/decimal,
        /// string, ArrayList and Dictionary values.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        static readonly object registering = new object();

        readonly Settings s;

        public Api(Settings settings)
        {
            s = settings;
        }

        /// <summary>
        /// Registers this device when there is no token, or when the server doesn't know the
        /// saved one, then returns the account status. Callers on other threads wait, so a device
        /// registers once.
        /// </summary>
        public Dictionary<string, object> EnsureAccount()
        {
            lock (registering)
            {
                if (!string.IsNullOrEmpty(s.Token))
                {
                    HttpStatusCode code;
                    var st = Send("GET", "status", null, out code);
                    if (code != HttpStatusCode.Unauthorized) return Check(st, code);
                }
                s.Token = (string)Call("POST", "register", null)["token"];
                s.Save();
                return Call("GET", "status", null);
            }
        }

        /// <summary>
        /// (server key, display name) pairs of a tier, "free" or "premium", in the server's order.
        /// </summary>
        public List<KeyValuePair<string, string>> Servers(string tier)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (IDictionary<string, object> n in (IEnumerable)Call("GET", "servers?tier=" + Uri.EscapeDataString(tier), null)["servers"])
                list.Add(new KeyValuePair<string, string>((string)n["key"], (string)n["name"]));
            return list;
        }

        /// <summary>
        /// The new status plus "added_days"; a refused code throws with the server's words.
        /// </summary>
        public Dictionary<string, object> Promo(string code)
        {
            return Call("POST", "promo", new Dictionary<string, object> { { "code", code } });
        }

        /// <summary>
        /// The sing-box config of a node; "auto" lets the server choose.
        /// </summary>
        public Dictionary<string, object> Config(string node)
        {
            return Call("GET", "config?node=" + Uri.EscapeDataString(node), null);
        }

        Dictionary<string, object> Call(string method, string path, object body)
        {
            HttpStatusCode code;
            return Check(Send(method, path, body, out code), code);
        }

        /// <summary>
        /// No connection throws as is; the body of any answer is read as a JSON object.
        /// </summary>
        Dictionary<string, object> Send(string method, string path, object body, out HttpStatusCode code)
        {
            var req = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(s.ApiUrl), path));
            if (!string.IsNullOrEmpty(s.Token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
            if (body != null) req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            using (var resp = http.SendAsync(req).GetAwaiter().GetResult())
            {
                code = resp.StatusCode;
                string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// A non-2xx answer throws with the server's "error" text, or the HTTP code without one.
        /// </summary>
        static Dictionary<string, object> Check(Dictionary<string, object> r, HttpStatusCode code)
        {
            object err;
            if ((int)code < 200 || (int)code > 299)
                throw new Exception(r.TryGetValue("error", out err) && err is string ? (string)err : "HTTP " + (int)code);
            return r;
        }
    }
}
