// Stand-in for the game's server (not the real server): the HTTP listener, routing, auth check and requestId replay.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>A refusal: answered as JSON {error: Code, ...Extra} with a 4xx/5xx status, as ApiClient.Interpret reads it.</summary>
    public sealed class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public readonly JObject Extra;

        public ApiError(int status, string code, JObject extra = null) : base(code)
        {
            Status = status;
            Code = code;
            Extra = extra;
        }
    }

    /// <summary>One request as a handler sees it.</summary>
    public sealed class Ctx
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public JObject Body = new JObject();
        public string[] Args = new string[0];
        public string Token;
        public Session Session;
        public Player P;
        public DateTime Now;
        /// <summary>When the player was last seen before this request.</summary>
        public DateTime PrevSeen;

        public string Q(string name) => Query.TryGetValue(name, out string v) ? v : null;
        public T B<T>(string name, T fallback = default(T))
        {
            JToken t = Body[name];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            try { return t.ToObject<T>(); }
            catch (Exception) { throw new ApiError(400, "BAD_REQUEST"); }
        }
    }

    public sealed partial class Server
    {
        delegate JToken Handler(Ctx c);

        sealed class Route
        {
            public string Method;
            public Regex Pattern;
            public bool Auth;
            public Handler Run;
        }

        readonly Options opt;
        readonly GameData data;
        readonly List<Route> routes = new List<Route>();
        readonly object gate = new object();
        readonly Random rng = new Random();
        /// <summary>First answers by user + path + requestId, replayed for a repeated requestId.</summary>
        readonly Dictionary<string, (int Status, string Text)> replies = new Dictionary<string, (int, string)>();

        public Server(Options options, GameData gameData)
        {
            opt = options;
            data = gameData;
            RegisterAuth();
            RegisterBattle();
            RegisterItems();
            RegisterSkills();
            RegisterLeague();
            RegisterSocial();
        }

        /// <summary>Adds a route; "{}" in the path matches one path segment, handed to the handler in Ctx.Args.</summary>
        void On(string method, string path, Handler run, bool auth = true)
        {
            string rx = "^" + Regex.Escape(path).Replace(@"\{}", "([^/]+)") + "$";
            routes.Add(new Route { Method = method, Pattern = new Regex(rx), Auth = auth, Run = run });
        }

        public void Run()
        {
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + opt.Port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("listening on " + url);
            Console.Out.Flush();
            while (listener.IsListening)
            {
                HttpListenerContext hc;
                try { hc = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                ThreadPool.QueueUserWorkItem(_ => Serve(hc));
            }
        }

        void Serve(HttpListenerContext hc)
        {
            int status;
            string text;
            try
            {
                lock (gate) (status, text) = Answer(hc.Request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                (status, text) = (500, "{\"error\":\"INTERNAL\"}");
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                hc.Response.StatusCode = status;
                hc.Response.ContentType = "application/json";
                if (status == 503) hc.Response.AddHeader("Retry-After", "1");
                hc.Response.ContentLength64 = bytes.Length;
                hc.Response.OutputStream.Write(bytes, 0, bytes.Length);
                hc.Response.Close();
            }
            catch (Exception) { }
        }

        (int, string) Answer(HttpListenerRequest req)
        {
            var c = new Ctx { Method = req.HttpMethod, Path = req.Url.AbsolutePath, Now = DateTime.UtcNow };
            foreach (string k in req.QueryString.AllKeys)
                if (k != null) c.Query[k] = req.QueryString[k];
            Route route = null;
            foreach (Route r in routes)
            {
                Match m = r.Pattern.Match(c.Path);
                if (r.Method != c.Method || !m.Success) continue;
                route = r;
                c.Args = new string[m.Groups.Count - 1];
                for (int i = 1; i < m.Groups.Count; i++) c.Args[i - 1] = Uri.UnescapeDataString(m.Groups[i].Value);
                break;
            }
            try
            {
                if (route == null) throw new ApiError(404, "NOT_FOUND");
                if (req.HasEntityBody)
                {
                    string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    try { c.Body = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body); }
                    catch (JsonException) { throw new ApiError(400, "BAD_REQUEST"); }
                }
                string auth = req.Headers["Authorization"];
                if (auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal)) c.Token = auth.Substring(7).Trim();
                if (route.Auth) Authenticate(c);
                string rid = c.Body["requestId"]?.Type == JTokenType.String ? (string)c.Body["requestId"] : null;
                string key = c.P != null && !string.IsNullOrEmpty(rid) ? c.P.UserNo + " " + c.Path + " " + rid : null;
                if (key != null && replies.TryGetValue(key, out var first)) return first;
                (int, string) answer;
                try { answer = (200, (route.Run(c) ?? new JObject()).ToString(Formatting.None)); }
                catch (ApiError e) { answer = Error(e); }
                if (key != null) replies[key] = answer;
                return answer;
            }
            catch (ApiError e) { return Error(e); }
        }

        static (int, string) Error(ApiError e)
        {
            var o = new JObject { ["error"] = e.Code };
            if (e.Extra != null) o.Merge(e.Extra);
            return (e.Status, o.ToString(Formatting.None));
        }

        /// <summary>Bearer token check: unknown/expired → 401 (the client re-logs in once); revoked → 401 SESSION_REVOKED (terminal).</summary>
        void Authenticate(Ctx c)
        {
            if (c.Token == null || !sessions.TryGetValue(c.Token, out Session s)) throw new ApiError(401, "UNAUTHORIZED");
            if (s.Revoked) throw new ApiError(401, "SESSION_REVOKED");
            if (s.ExpiresAt <= c.Now) throw new ApiError(401, "TOKEN_EXPIRED");
            s.Requests++;
            if (opt.RevokeAfter > 0 && s.Requests > opt.RevokeAfter)
            {
                s.Revoked = true;
                throw new ApiError(401, "SESSION_REVOKED");
            }
            c.Session = s;
            c.P = players[s.UserNo];
            c.PrevSeen = c.P.LastSeen;
            c.P.LastSeen = c.Now;
        }

        static JObject Obj(object o) => JObject.FromObject(o);
    }
}
