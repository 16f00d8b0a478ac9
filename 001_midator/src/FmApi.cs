/*
 * Client for the data service: every call builds a URL under host and goes through URL, which adds
 * the bearer token, sends a JSON body, reads the reply into a RevStr envelope and, on a 401, lets
 * F检测重新登录 log in again with the saved credentials and repeat the call. Typed methods take the
 * table name from the class through F获取类名 and rename fields through the static m_属性 map that
 * RegClass fills, so RegClass must run before calls that pass C# property names needing renaming.
 * Login must succeed first to set m_token and the saved credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;
using System.Reflection.Emit;


#pragma warning disable IDE0060

namespace midator
{
    public class FmApi
    {
        /// <summary>
        /// token
        /// </summary>
        public string m_token;
        /// <summary>
        /// Milliseconds, as HttpWebRequest.Timeout takes them; the property and the public field
        /// below share the same value.
        /// </summary>
        public int TimeOut { get => _Timeout; set => _Timeout = value; }

        /// <summary>
        /// Holds the arguments of the most recent URL call; UrlData is a struct, so LastUrlData
        /// hands out a copy.
        /// </summary>
        UrlData _LastUrlData;
        public UrlData LastUrlData { get => _LastUrlData; }
        /// <summary>
        /// Saved by a successful Login and reused by F检测重新登录; LoginOut leaves them in place.
        /// </summary>
        string v用户名;
        string v密码;
        DateTime v登录时间;
        /// <summary>
        /// Always replaced by the constructor argument.
        /// </summary>
        string host = "http://localhost:3001";
        /// <summary>
        /// 公共链接属性
        /// </summary>
        public int _Timeout = 3000;
        /// <summary>
        /// Indexed by (int)E字段类型 in F创建模块, so order and count must match the enum exactly: 20
        /// entries for 20 members, e.g. Text (8) maps to "Text" and Jpg (19) to "Jpg".
        /// </summary>
        string[] _字段类型 = new string[] { "Int32", "Int64",
            "UInt32", "UInt64", "Boolean", "String",
            "DateTime", "Float" , "Text"  ,"String[]","Int[]","Float[]",
            "<Int,Int>",    "<Int,String>","<Int,Float>",
            "<String,String>","<String,Int>","<String,Float>", "<String,String>[]", "Jpg" };
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="host">http://localhost:3001</param>
        public FmApi(string host)
        {
            this.host = host;
            // Sets process-wide Json.NET defaults, so once any FmApi is built every JsonConvert
            // call in the program uses JsonEx for dates and pictures.
            JsonConvert.DefaultSettings = JsonEx.JsonDefaultSetting;
        }
        public void SetToken(string token)
        {
            m_token = token;
        }

        /// <summary>
        /// Static and shared by all FmApi instances: main table name to a map from C# property name
        /// to JSON field name, filled by RegClass and read by F获取字段名.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> m_属性 = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Resolution order: a string argument is the name itself; otherwise the Title of a
        /// JsonObject attribute on the type; then ITableName.TableName(); last the plain type name.
        /// </summary>
        static string F获取类名(Object obj)
        {
            if (obj is string sname) {
                return sname;
            }

            Type T = obj.GetType();
            var arr = Attribute.GetCustomAttributes(T);

            foreach (var att in arr)
            {
                JsonObjectAttribute jsa = att as JsonObjectAttribute;
                if (jsa != null)
                {
                   return  jsa.Title;
                }
            }

            
            if(obj is ITableName tn)
            {
                return tn.TableName();
            }

            return T.Name;
        }
        /// <summary>
        /// Builds a throwaway T only so its table name can be resolved.
        /// </summary>
        static string F获取字段名<T>(string name) where T : class, new()
        {
            return F获取字段名(new T(), name);
        }
        public static string F获取主表名(string model)
        {
            // Text before the first colon, e.g. "order:item" gives "order"; a name with no colon
            // comes back whole.
            var f = model.Split(":");
            return f[0];
        }
        public static string F获取子表名(string model)
        {
            // Joins the first two colon parts with an underscore, e.g. "order:item" gives
            // "order_item"; any further parts are dropped.
            var f = model.Split(":");
            if (f.Length == 1)
            {
                return model;
            }
            return f[0] + "_" + f[1];
        }
        static string F获取字段名(Object obj, string name)
        {
            string m_tname = F获取类名(obj);
            // Lookup uses the main table name, so "order:item" shares the map registered for
            // "order".
            m_tname = F获取主表名(m_tname);

            if (!m_属性.TryGetValue(m_tname, out Dictionary<string, string> map))
            {
               // Unregistered tables and unknown properties fall back to the name as given, so
               // JSON field names can also be passed straight in.
               return name;
            }

            if (!map.TryGetValue(name, out string rname))
            {
               return name;
            }
            return rname;
        }
        /// <summary>
        /// 解析类的属性名
        /// 不解析不会影响api的使用
        /// 只会让你调用对应的cls.yyy 时,返回的数据中字段名称为json定义的属性.
        /// 比如json属性定义为 [JsonPropertyAttribute(PropertyName = "姓名")] 
        /// 你访问 cls.姓名 而不能访问 cls.cls.F111 这样的属性名称
        /// </summary>
        public static void RegClass(object obj)
        {
            
            Dictionary<string, string> prop = new Dictionary<string, string>();
            Type T = obj.GetType();
            string tname = F获取类名(obj);
            tname = F获取主表名(tname);
            foreach (PropertyInfo property in T.GetProperties())
            {
                // Only properties with exactly one JsonProperty attribute are recorded, e.g. a
                // property Name marked with PropertyName "n" maps Name to n.
                var pa = property.GetCustomAttributes(typeof(JsonPropertyAttribute), true);
                if (pa.Length == 1)
                {
                    JsonPropertyAttribute proptag = (JsonPropertyAttribute)pa[0];
                    prop.Add(property.Name, proptag.PropertyName);
                }
            }
            // Remove then Add lets a class be registered again, replacing its earlier map.
            m_属性.Remove(tname);
            m_属性.Add(tname, prop);
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="uname">用户名</param>
        /// <param name="upass">密码</param>
        /// <returns></returns>
        public RevLogin Login(string uname, string upass)
        {
            // Null credentials are sent as empty strings; no token goes with this request.
            string data = JsonConvert.SerializeObject(new Dictionary<string, string> { { "uname", uname ?? "" }, { "upass", upass ?? "" } });
            RevStr obj = URL(host + "/auth/login", "POST", null, null, data, _Timeout);
            RevLogin logrb = new RevLogin { Code = obj.Code, Msg = obj.Msg };
            // Token, login time and credentials are stored only on code 200; a failed login keeps
            // the earlier ones.
            if (obj.Code == 200)
            {
                logrb.Data = obj.Data;
                m_token = obj.Data;
                v登录时间 = DateTime.Now;
                v用户名 = uname;
                v密码 = upass;
            }
            return logrb;
        }
        public void LoginOut()
        {
            // Only the token is cleared; the saved credentials remain, so a later 401 on another
            // day can still trigger a new login.
            m_token = "";
        }
        /// <summary>
        /// 获取单条数据
        /// </summary>        
        /// <param name="args">参见说明, 不用转换</param>
        /// <returns></returns>
        public RevGetOne<T> GetOne<T>(string[] args = null) where T : class, new()
        {
            // Fetches at most 80 rows without a count; the checks below look at this page only.
            var f = Search<T>(args, null, 0, 80, "", false);
            if(f.Code != 200)
            {
                return new RevGetOne<T> { Code = f.Code, Msg = f.Msg };
            }
            // No match counts as success, with Data left null.
            if( f.Data == null || f.Data.Length==0)
            {
                return new RevGetOne<T> { Code = 200 };
            }
            if (f.Data.Length > 1)
            {
                // More than one match is reported as code 501 rather than picking one.
                return new RevGetOne<T> { Code = 501, Msg = "搜索的结果中有多个数据" };
            }
            return new RevGetOne<T> { Code = f.Code, Msg = f.Msg , Data = f.Data[0] };
        }
        /// <summary>
        /// 获取某个模块的所有信息
        /// </summary>        
        /// <param name="args">参见说明, 不用转换</param>
        /// <param name="cols">返回的字段</param>
        /// <returns></returns>
        public RevSearch<T> SearchAll<T>(string[] args = null, string[] cols = null, string orderby = "") where T : class, new()
        {
            // The first page asks for the total count so the loop below knows when to stop.
            var f = Search<T>(args, cols, 0, 80, orderby, true);
            if (f.Code != 200)
            {
                return f;
            }
            int cnt = f.Count;
            var l = f.Data.ToList();
            if (l.Count > cnt)
            {
                throw new Exception("搜索到的数据与长度不符!");
            }
            // A first page shorter than 80 is taken as complete. Otherwise pages of 80 are read
            // from offset l.Count until the total is reached or a page comes back empty; e.g. a
            // total of 200 reads offsets 0, 80 and 160 and gets 80, 80 and 40 rows.
            if (l.Count >= 80)
            {
                while (l.Count < cnt)
                {
                    f = Search<T>(args, cols, l.Count, 80, orderby, false);
                    if (f.Code != 200)
                    {
                        return f;
                    }
                    var t = f.Data;
                    if (t.Length == 0)
                    {
                        break;
                    }
                    l.AddRange(t);
                }
            }
            // Returns the last response, with Data replaced by all collected rows.
            f.Data = l.ToArray();
            return f;
        }            

        /// <summary>
        /// Searches with limit -1 and count=true and keeps only the total, code and message from
        /// the reply.
        /// </summary>
        public RevCount Count<T>(string[] args = null)where T :class,new()
        {
            RevCount rev = new RevCount() ;
            var r = Search(F获取类名(new T()), args, null, 0, -1, "", true);
            rev.Code = r.Code;
            rev.Msg = r.Msg;
            rev.Count = r.Count;
            return rev;
        }
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="args">搜索的参数列表, 参见说明, 不用转换</param>
        /// <param name="cols">返回的字段</param>
        /// <param name="limit">参见说明,不用转换</param>
        /// <param name="offset">参见说明,不用转换</param>
        /// <param name="orderby">排序</param>
        /// <param name="count">是否返回符合条件的数量</param>
        /// <returns></returns>
        public RevSearch<T> Search<T>(string[] args = null, string[] cols = null, int offset = 0, int limit = 80, string orderby = "", bool count = false) where T : class, new()
        {
            RevSearch<T> rev = new RevSearch<T>();
            // The table name comes from a new T; the reply's Data string holds JSON text of the
            // rows and is parsed only on code 200.
            var r = Search(F获取类名(new T()), args, cols, offset, limit, orderby, count);
            rev.Code = r.Code;
            rev.Msg = r.Msg;
            rev.Count = r.Count;
            if (r.Code == 200) //代码没有问题
            {
                rev.Data = JsonConvert.DeserializeObject<T[]>(r.Data);
            }
            return rev;
        }
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="model">模块名</param>
        /// <param name="args">搜索的参数列表, 参见说明, 不用转换</param>
        /// <param name="limit">参见说明,不用转换</param>
        /// <param name="offset">参见说明,不用转换</param>
        /// <param name="orderby">排序</param>
        /// <param name="count">是否返回符合条件的数量</param>
        /// <returns></returns>
        public RevStr Search(string model, string[] args, string[] cols, int offset = 0, int limit = 80, string orderby = "", bool count = false  )
        {
            // The query starts with paging and _convert=jpg on every search, then one filter item
            // per non-blank arg, the column list, the count flag and the sort order.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("?offset={0}&limit={1}", offset, limit));
            if (args == null)
            {
                args = new string[] { };
            }
            sb.Append("&_convert=jpg");
            foreach (string s in args)
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    // Only the part before the first "__" is taken as a field name and renamed;
                    // the rest is kept as is, e.g. with Name registered as n, "Name__x" becomes
                    // "&filter=n__x". The item is escaped for the query, so "&", "#" and spaces
                    // stay in the value.
                    var p = s.Split("__");
                    p[0] = F获取字段名(model, p[0]);
                    string pname = p[0];
                    for (int i = 1; i < p.Length; i++)
                    {
                        pname = pname + "__" + p[i];
                    }
                    sb.Append("&filter=" + Uri.EscapeDataString(pname));
                }

            }
            // Column names are joined with commas and are not renamed through the field map.
            if ( cols!=null && cols.Length > 0)
            {
                sb.Append("&cols=");
                for (int i = 0; i < cols.Length; i++)
                {
                    if (i != 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(cols[i]);
                }
            }
            if (count)
            {
                sb.Append("&count=true");
            }
            if (!string.IsNullOrEmpty(orderby))
            {
                sb.Append("&orderby=");
                // Each comma item is a field with an optional "__" suffix, e.g. "Name__desc,Id"
                // becomes "&orderby=n__desc,Id" when Name maps to n; an item with more than one
                // "__" throws.
                var f = orderby.Split(",");
                for (int i = 0; i < f.Length; i++)
                {
                    var s = f[i].Split("__");
                    s[0] = F获取字段名(model, s[0]);
                    if (i != 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(s[0]);
                    if (s.Length > 2)
                    {
                        throw new Exception("orderby的格式为: orderby=xxx__asc,xxx__desc");
                    }
                    if (s.Length == 2)
                    {
                        sb.Append("__" + s[1]);
                    }

                }
            }

            // The path is /api/{model} followed by the query, sent with the current m_token.
            var url = host + "/api/" + model + sb?.ToString();
            return URL(url, "GET", m_token, null, null, _Timeout);
        }

        private bool F检测重新登录()
        {
            // No Login has succeeded, so there are no credentials to retry with.
            if (string.IsNullOrEmpty(v用户名))
            {
                return false;
            }
            // Compares only the day-of-month number, e.g. a last login on day 5 and now day 6
            // leads to a new login, while the same number returns false.
            if (DateTime.Now.Day == v登录时间.Day)
            {
                return false;
            }
            // On success Login updates m_token and the login time.
            var v = Login(v用户名, v密码);
            if (v.Code != 200)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新数据信息, 类必须有id字段
        /// </summary>
        /// <param name="cls">obj必须为cls修改后的数据,id为cls的id</param>
        /// <returns></returns>
        public RevUpdate Update<T>(T cls) where T : class, new()
        {
            // Every public property becomes a map entry keyed by its C# name.
            var v = F转Map(cls);
            int id = -1;
            foreach (var s in v)
            {
                // The first key equal to "id" ignoring case is parsed and removed so it is not
                // sent in the body; breaking right after Remove keeps the loop from touching the
                // changed dictionary again.
                if (s.Key.ToLower() == "id")
                {
                    if (!int.TryParse(s.Value.ToString(), out id))
                    {
                        return new RevUpdate { Code = 500, Msg = "id必须为数字" };
                    }
                    v.Remove(s.Key);
                    break;
                }
            }
            // -1 marks that no id property was found, so an object whose id is -1 is refused here
            // too.
            if (id == -1)
            {
                return new RevUpdate { Code = 500, Msg = "类型中必须有ID字段" };
            }
            return Update(F获取类名(cls), id, v);
        }
        /// <summary>
        /// 更新数据信息
        /// </summary>
        /// <param name="id">目标数据id</param>
        /// <param name="obj">修改后的数据</param>
        /// <returns></returns>
        public RevUpdate Update<T>(int id, Object obj) where T : class, new()
        {

            // obj may be any object, anonymous types included; its public properties become the
            // fields sent, while the table name comes from T.
            return Update(F获取类名(new T()), id, F转Map(obj));
        }
        public RevUpdate Update(string model, int id, Dictionary<string, Object> args)
        {

            Dictionary<string, Object> map = new Dictionary<string, object>();
            foreach (var kv in args)
            {
                // Keys are renamed through the field map before sending; two keys that map to the
                // same name make Add throw.
                map.Add(F获取字段名(model, kv.Key), kv.Value);
            }

            // PUT to /api/{model}/{id}; only code and message are read back.
            var r = URL(host + string.Format("/api/{0}/{1}", model, id),
                "PUT", m_token, null, JsonConvert.SerializeObject(map), _Timeout);
            return new RevUpdate { Code = r.Code, Msg = r.Msg };
        }
        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="cls">插入的类型</param>
        /// <returns></returns>
        public RevInsert Insert<T>(T cls) where T : class, new()
        {
            Dictionary<string, object> map = F转Map(cls);
            // The table name is taken from the instance, so ITableName can answer per object.
            return Insert(F获取类名(cls), map);
        }
        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="model">模块名</param>
        /// <param name="args">参数列表,参见注意事项</param>
        /// <returns></returns>
        public RevInsert Insert(string model, Dictionary<string, Object> args)
        {
            int intid = 0;
            Dictionary<string, object> map = new Dictionary<string, object>();
            foreach (var kv in args)
            {
                // An id entry must be numeric, but unlike Update it stays in the body.
                if (kv.Key.ToLower() == "id")
                {
                    if (!int.TryParse(kv.Value.ToString(), out intid))
                    {
                        return new RevInsert { Code = 500, Msg = "id必须为数字" };
                    }

                }
                map.Add(F获取字段名(model, kv.Key), kv.Value);
            }
            string sdata = JsonConvert.SerializeObject(map);
            // Allows one millisecond per 20 characters of body but never less than _Timeout; e.g.
            // 100000 characters gives 5000 ms, above the default 3000.
            int time = sdata.Length/20;
            if(time < _Timeout)
            {
                time = _Timeout;
            }
            var r = URL(host + "/api/" + model,
                "POST", m_token, null, JsonConvert.SerializeObject(map),time);
            RevInsert rb = new RevInsert { Code = r.Code, Msg = r.Msg };
            if (rb.Code == 200)
            {
                // On success Data holds the new record's id as text; non-numeric text makes
                // int.Parse throw.
                rb.Data = int.Parse(r.Data);
            }
            return rb;
        }
        public RevDelete Delete(string model, int id)
        {
            // DELETE to /api/{model}/{id}; model is used as given, without the table-name rules.
            var r = URL(host + string.Format("/api/{0}/{1}", model, id),
                "DELETE", m_token, null, null, _Timeout);
            return new RevDelete { Code = r.Code, Msg = r.Msg };
        }

        
        public RevStr URL(string url, string method, string token, string[] get, string post, int timeout)
        {
            // Recorded before the request, so it describes the last attempt even when the call
            // fails.
            _LastUrlData.url = url;
            _LastUrlData.token = token;
            _LastUrlData.getargs = get;
            _LastUrlData.postargs = post;
            _LastUrlData.method = method;

            HttpWebRequest req = null;


            // Extra query items are joined with ? and then &, so url must not already carry a
            // query when get is used.
            if (get != null && get.Length != 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var v in get)
                {
                    sb.Append(sb.Length == 0 ? "?" : "&");
                    sb.Append(v);
                }

                url = url + sb?.ToString();
            }

            try
            {
                req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.Method = method;
                req.ContentType = "application/json";
                // A null or empty token sends no Authorization header, as Login does.
                if (!string.IsNullOrEmpty(token))
                {
                    req.Headers.Add("Authorization", "Bearer " + token);
                }

                if (!string.IsNullOrEmpty(post))
                {
                    // The body is UTF-8, with its byte length set before the stream is written.
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(post);
                    req.ContentLength = data.Length;
                    using (Stream reqstr = req.GetRequestStream())
                    {
                        reqstr.Write(data, 0, data.Length);
                        reqstr.Close();
                    }
                }

                req.Timeout = timeout;

                using (HttpWebResponse HttpResponse = (HttpWebResponse)req.GetResponse())
                using (Stream stream = HttpResponse.GetResponseStream())
                {
                    using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // The service also reports status inside the JSON body; a body code of 401
                        // is handled like an HTTP 401.
                        var r = JsonConvert.DeserializeObject<RevStr>(streamReader.ReadToEnd());
                        if (r.Code == 401)
                        {
                            // After a successful new login the same call is made again; otherwise
                            // the caller gets 502.
                            if (F检测重新登录())
                            {
                                return URL(url, method, m_token, null, post, timeout);
                            }
                            return new RevStr { Code = 502, Msg = "错误,无权限。" };
                        }
                        return r;

                    }
                }
            }
            catch (WebException wex)
            {
                // Unauthorized is recognised by this exact English message text; any other text
                // falls through to the generic 502.
                if (wex.Message == "The remote server returned an error: (401) Unauthorized.")
                {
                    if (F检测重新登录())
                    {
                        return URL(url, method, m_token, null, post, timeout);
                    }
                    return new RevStr { Code = 502, Msg = "错误,无权限。" };
                }
                return new RevStr { Code = 502, Msg = "错误:" + wex.Message };
            }
            catch (Exception ex)
            {
                // Any other failure, malformed JSON included, becomes code 502 with the full
                // exception text.
                return new RevStr { Code = 502, Msg = "错误:" + ex.ToString() };
            }
            finally
            {
                if (req != null)
                {
                    // Aborting in finally releases the connection on every path, including after
                    // the response was read.
                    req.Abort();
                }
            }
        }

        /// <summary>
        /// Snapshot of one call's arguments, kept in _LastUrlData.
        /// </summary>
        public struct UrlData
        {
            public string url;
            public string method;
            public string token;
            public string[] getargs;
            public string postargs;
        }

        public Rev更新表 F更新存在表(string 模块名, string 库名)
        {
            // GET /fun/updatemodel/{模块名} with dbname as a query item; only code and message are
            // returned.
            string url = this.host + "/fun/updatemodel/" + 模块名;

            var r = this.URL(url, "GET", m_token, new string[] { $"dbname={库名}"}, 
                null,
                this._Timeout);
            Rev更新表 lrv = new Rev更新表 { Code = r.Code, Msg = r.Msg };
            return lrv;
        }

        /// <summary>
        /// 字段的类型
        /// </summary>
        public enum E字段类型
        {
            /// <summary>
            /// 整数
            /// </summary>
            Int32,
            /// <summary>
            /// 长整数
            /// </summary>
            Int64,
            /// <summary>
            /// 无符号整数
            /// </summary>
            UInt32,
            /// <summary>
            /// 无符号长整数
            /// </summary>
            UInt64,
            /// <summary>
            /// 布尔
            /// </summary>
            Boolean,
            /// <summary>
            /// 文本
            /// </summary>
            String,
            /// <summary>
            /// 时间
            /// </summary>
            DateTime,
            /// <summary>
            /// 浮点
            /// </summary>
            Float,
            /// <summary>
            /// 超长文本
            /// </summary>
            Text,
            /// <summary>
            /// 文本数组
            /// </summary>
            ArrString,
            /// <summary>
            /// 整数数组
            /// </summary>
            ArrInt,
            /// <summary>
            /// 浮点数组
            /// </summary>
            ArrFloat,
            /// <summary>
            /// 整数词典
            /// </summary>
            DictIntInt,
            /// <summary>
            /// 整数文本词典
            /// </summary>
            DictIntString,
            /// <summary>
            /// 整数浮点词典
            /// </summary>
            DictIntFloat,
            /// <summary>
            /// 文本词典
            /// </summary>
            DictStringString,
            /// <summary>
            /// 文本整数词典
            /// </summary>
            DictStringInt,
            /// <summary>
            /// 文本浮点数组
            /// </summary>
            DictStringFloat,
            /// <summary>
            /// 文本文本数组
            /// </summary>
            ArrDidtStringString,
            /// <summary>
            /// Member positions index _字段类型, so adding or moving a member needs the same change
            /// there.
            /// </summary>
            Jpg
        }

        /// <summary>
        /// 字段信息
        /// </summary>
        public struct sFieldInfo
        {
            /// <summary>
            /// 字段名称
            /// </summary>
            [JsonProperty(PropertyName = "字段")]
            public string v名称 { get; set; }

            /// <summary>
            /// 字段类型
            /// </summary>
            [JsonProperty(PropertyName = "类型")]
            public E字段类型 v类型 { get; set; }

            /// <summary>
            /// 索引
            /// </summary>
            [JsonProperty(PropertyName = "索引")]
            public bool v索引 { get; set; }
            /// <summary>
            /// 联合唯一
            /// </summary>
            [JsonProperty(PropertyName = "联合唯一")]
            public string[] v联合唯一 { get; set; }
        }
        /// <summary>
        /// Wire form of sFieldInfo with the same JSON names, but with the type as the server's text
        /// name instead of the enum.
        /// </summary>
        struct _FieldInfo
        {
            /// <summary>
            /// 字段名称
            /// </summary>
            [JsonProperty(PropertyName = "字段")]
            public string v名称 { get; set; }

            /// <summary>
            /// 字段类型
            /// </summary>
            [JsonProperty(PropertyName = "类型")]
            public string v类型 { get; set; }

            /// <summary>
            /// 索引
            /// </summary>
            [JsonProperty(PropertyName = "索引")]
            public bool v索引 { get; set; }
            /// <summary>
            /// 联合唯一索引
            /// </summary>
            [JsonProperty(PropertyName = "联合唯一")]
            public string[] v联合唯一 { get; set; }


        }

        /// <summary>
        /// 创建表 模块
        /// </summary>
        /// <param name="模块名"></param>
        /// <param name="fields">字段信息</param>
        /// <param name="dbname">数据库名称</param>
        /// <returns></returns>
        public Rev创建表 F创建模块(string 模块名, List<sFieldInfo> fields, string dbname = "")
        {
            List<_FieldInfo> l = new List<_FieldInfo>();
            foreach (var v in fields)
            {
                _FieldInfo vn = default;
                vn.v名称 = v.v名称;
                vn.v索引 = v.v索引;
                // The enum value is the array index, so a value outside 0 to 19 throws.
                vn.v类型 = this._字段类型[(int)v.v类型];
                // Clone gives the request its own array, so later changes to the caller's array do
                // not alter it.
                vn.v联合唯一 = v.v联合唯一?.Clone() as string[];
                l.Add(vn);
            }
            return F创建模块(模块名, l, dbname);
        }
        /// <summary>
        /// 创建表 模块
        /// </summary>
        /// <param name="模块名"></param>
        /// <param name="dbname">数据库名称</param>
        /// <returns></returns>
        Rev创建表 F创建模块(string 模块名, List<_FieldInfo> fields, string dbname = "")
        {

            // POST /fun/addmodel/{模块名} with dbname in the query (empty by default) and the field
            // list as a JSON array.
            string url = this.host + "/fun/addmodel/" + 模块名;

            var r = this.URL(url, "POST", m_token, new string[] { "dbname=" + dbname}, 
                JsonConvert.SerializeObject(fields),
                this._Timeout);
            Rev创建表 lrv = new Rev创建表 { Code = r.Code, Msg = r.Msg };
            return lrv;
        }
        /// <summary>
        /// 获取可访问表的名称
        /// </summary>
        /// <returns></returns>
        public Rev可访问表 F获取可访问表(  )
        {
            // Data arrives as JSON text of a string array and is parsed only on code 200.
            string url = this.host + "/fun/gettables";

            var r = this.URL(url, "GET", m_token, null,
                null,
                this._Timeout);
            Rev可访问表 lrv = new Rev可访问表 { Code = r.Code, Msg = r.Msg };
            if (lrv.Code == 200)
            {
                lrv.Data = JsonConvert.DeserializeObject<string[]>(r.Data);
            }
            return lrv;
        }
        /// <summary>
        /// 获取表的权限信息
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public Rev表权限 F获取表权限(string model)
        {

            // GET /fun/getrule/{model}; on 200 the JSON in Data is mapped onto s表权限 by field name.
            string url = this.host + "/fun/getrule/" + model;

            var r = this.URL(url, "GET", m_token, null,
                null,
                this._Timeout);
            Rev表权限 lrv = new Rev表权限 { Code = r.Code, Msg = r.Msg };
            if (lrv.Code == 200)
            {
                lrv.Data = JsonConvert.DeserializeObject<s表权限>(r.Data);
            }
            return lrv;
        }

        /// <summary>
        /// Reads public instance properties by reflection, keyed by C# name; values go in as they
        /// are, nulls included.
        /// </summary>
        private Dictionary<string, Object> F转Map(Object obj)
        {
            Type T = obj.GetType();
            Dictionary<string, Object> map = new Dictionary<string, object>();

            foreach (PropertyInfo property in T.GetProperties())
            {
                map.Add(property.Name, property.GetValue(obj));
            }
            return map;
        }


        /// <summary>
        /// Lets an object name its own table; F获取类名 checks it after a JsonObject attribute.
        /// </summary>
        public interface ITableName
        {
            string TableName();
        }
    }

}
