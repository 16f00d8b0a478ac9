/*
 * Stand-in for the data service that FmApi talks to: a small HTTP server on 127.0.0.1 that keeps
 * its modules (tables) and records in memory. Every reply is the RevStr envelope
 * {"Code","Msg","Data","Count"}, where Data is text: a token, a new id, or JSON text.
 * Run: dotnet run --project stubs/DataService -- [port] [user] [password]   (3001 admin admin)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataService
{
    public class DataService
    {
        class Module
        {
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
            public SortedDictionary<int, JObject> Rows = new SortedDictionary<int, JObject>();
            public int NextId = 1;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string user, password;
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();

        public string Url { get; }

        DataService(int port, string user, string password)
        {
            this.user = user;
            this.password = password;
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
        }

        /// <summary>Starts listening on 127.0.0.1:port and serves requests on a background thread.</summary>
        public static DataService Start(int port, string user = "admin", string password = "admin")
        {
            var service = new DataService(port, user, password);
            service.listener.Start();
            new Thread(service.Serve) { IsBackground = true }.Start();
            return service;
        }

        public void Stop() => listener.Close();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3001;
            var service = Start(port, args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "admin");
            Console.WriteLine("listening on " + service.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                object reply;
                try
                {
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    reply = Handle(ctx.Request, body);
                }
                catch (Exception ex)
                {
                    reply = Reply(500, ex.Message);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static object Reply(int code, string msg, string data = null, int count = 0)
            => new { Code = code, Msg = msg, Data = data, Count = count };

        object Handle(HttpListenerRequest req, string body)
        {
            string[] path = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = ParseQuery(req.Url.Query);
            if (path[0] == "auth" && path.Length == 2 && path[1] == "login" && req.HttpMethod == "POST")
            {
                var login = JObject.Parse(body);
                if ((string)login["uname"] != user || (string)login["upass"] != password)
                {
                    return Reply(403, "用户名或密码错误");
                }
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return Reply(200, "", token);
            }
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
            {
                return Reply(401, "未登录");
            }
            if (path.Length < 2)
            {
                return Reply(404, "未知的路径");
            }
            modules.TryGetValue(path[1], out Module module);
            if (path[0] == "fun")
            {
                switch (path[1])
                {
                    case "addmodel":
                        if (modules.ContainsKey(path[2])) return Reply(400, "模块已存在");
                        module = new Module();
                        foreach (var field in JArray.Parse(body))
                        {
                            module.Fields[(string)field["字段"]] = (string)field["类型"];
                        }
                        modules[path[2]] = module;
                        return Reply(200, "");
                    case "updatemodel":
                        return modules.ContainsKey(path[2]) ? Reply(200, "") : Reply(404, "模块不存在");
                    case "gettables":
                        return Reply(200, "", JsonConvert.SerializeObject(modules.Keys));
                    case "getrule":
                        if (!modules.TryGetValue(path[2], out module)) return Reply(404, "模块不存在");
                        var fields = module.Fields.Keys.ToList();
                        return Reply(200, "", JsonConvert.SerializeObject(new
                        {
                            表名 = path[2], 表创建 = true, 表读取 = true, 表修改 = true, 表删除 = true,
                            创建字段 = fields, 读取字段 = fields, 修改字段 = fields
                        }));
                }
                return Reply(404, "未知的功能");
            }
            if (path[0] != "api") return Reply(404, "未知的路径");
            if (module == null) return Reply(404, "模块不存在");
            if (path.Length == 2 && req.HttpMethod == "POST")
            {
                int id = module.NextId++;
                var row = new JObject { ["id"] = id };
                Store(module, row, JObject.Parse(body));
                module.Rows[id] = row;
                return Reply(200, "", id.ToString());
            }
            if (path.Length == 2 && req.HttpMethod == "GET")
            {
                return Search(module, query);
            }
            if (path.Length != 3 || !int.TryParse(path[2], out int rid) || !module.Rows.TryGetValue(rid, out JObject stored))
            {
                return Reply(404, "记录不存在");
            }
            switch (req.HttpMethod)
            {
                case "PUT":
                    Store(module, stored, JObject.Parse(body));
                    return Reply(200, "");
                case "DELETE":
                    module.Rows.Remove(rid);
                    return Reply(200, "");
            }
            return Reply(405, "不支持的方法");
        }

        /// <summary>
        /// Copies the given fields into a row; the id stays the service's. A picture in a Jpg field
        /// arrives as the JSON text of its base64 string and is kept as that plain string.
        /// </summary>
        static void Store(Module module, JObject row, JObject fields)
        {
            foreach (var p in fields.Properties())
            {
                if (p.Name.ToLower() == "id") continue;
                JToken value = p.Value;
                if (module.Fields.TryGetValue(p.Name, out string type) && type == "Jpg" && value.Type == JTokenType.String
                    && ((string)value).StartsWith("\""))
                {
                    value = JsonConvert.DeserializeObject<string>((string)value);
                }
                row[p.Name] = value;
            }
        }

        static List<KeyValuePair<string, string>> ParseQuery(string query)
        {
            return query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Split('=', 2))
                .Select(kv => new KeyValuePair<string, string>(Uri.UnescapeDataString(kv[0]), kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : ""))
                .ToList();
        }

        static string Text(JToken token)
            => token == null ? "" : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);

        /// <summary>Numbers compare as numbers, anything else as ordinal text.</summary>
        static int Compare(string a, string b)
        {
            if (double.TryParse(a, out double x) && double.TryParse(b, out double y)) return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        static bool Matches(JObject row, string filter)
        {
            string[] p = filter.Split("__", 3);
            if (p.Length < 2) return false;
            string value = Text(row[p[0]]);
            if (p.Length == 2) return Compare(value, p[1]) == 0;
            switch (p[1])
            {
                case "ne": return Compare(value, p[2]) != 0;
                case "gt": return Compare(value, p[2]) > 0;
                case "lt": return Compare(value, p[2]) < 0;
                case "like": return Regex.IsMatch(value, "^" + Regex.Escape(p[2]).Replace("%", ".*") + "$");
            }
            return Compare(value, p[1] + "__" + p[2]) == 0;
        }

        object Search(Module module, List<KeyValuePair<string, string>> query)
        {
            string Get(string key) => query.Where(kv => kv.Key == key).Select(kv => kv.Value).FirstOrDefault();
            var filters = query.Where(kv => kv.Key == "filter").Select(kv => kv.Value).ToList();
            IEnumerable<JObject> rows = module.Rows.Values.Where(row => filters.All(f => Matches(row, f)));
            string orderby = Get("orderby");
            if (!string.IsNullOrEmpty(orderby))
            {
                var keys = orderby.Split(',').Select(o => o.Split("__")).ToList();
                var list = rows.ToList();
                list.Sort((a, b) =>
                {
                    foreach (var k in keys)
                    {
                        int c = Compare(Text(a[k[0]]), Text(b[k[0]]));
                        if (c != 0) return k.Length > 1 && k[1] == "desc" ? -c : c;
                    }
                    return (int)a["id"] - (int)b["id"];
                });
                rows = list;
            }
            var matched = rows.ToList();
            int offset = int.TryParse(Get("offset"), out int o) ? o : 0;
            int limit = int.TryParse(Get("limit"), out int l) ? l : 80;
            var page = matched.Skip(offset).Take(limit < 0 ? int.MaxValue : limit);
            string cols = Get("cols");
            if (!string.IsNullOrEmpty(cols))
            {
                var keep = cols.Split(',').Append("id").ToHashSet();
                page = page.Select(row => new JObject(row.Properties().Where(p => keep.Contains(p.Name))));
            }
            var result = page.ToList();
            return Reply(200, "", JsonConvert.SerializeObject(result), Get("count") == "true" ? matched.Count : 0);
        }
    }
}
