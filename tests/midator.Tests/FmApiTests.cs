/*
 * Tests the FmApi client against a DataService started on a free loopback port, covering login and
 * tokens, module creation, insert, search, update, delete, name mapping, pictures and JSON date
 * handling. A new service is created for each test, and most tests first log in as admin and
 * create the module they use, since records need an existing table. The model classes map to
 * tables by class name, by a JsonObject title registered through RegClass, or by ITableName.
 * LastUrlData lets tests inspect the URL and body of the last request. Test parallelization is
 * turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using midator;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace midator.Tests
{
    /// <summary>
    /// Lower-case id is the key field that Update requires and that Insert returns as Data.
    /// </summary>
    public class Reading
    {
        public int id { get; set; }
        public string Name { get; set; }
        public int Value { get; set; }
        public DateTime When { get; set; }
    }

    /// <summary>
    /// Lacks an id property, used to check that Update refuses types without one.
    /// </summary>
    public class NoId
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The title and property names map this class to the "pump" table and its columns once
    /// RegClass has registered it.
    /// </summary>
    [JsonObject(Title = "pump")]
    public class Pump
    {
        public int id { get; set; }
        [JsonProperty(PropertyName = "流量")]
        public int Flow { get; set; }
        [JsonProperty(PropertyName = "名称")]
        public string Name { get; set; }
    }

    /// <summary>
    /// ITableName overrides the table name, so requests go to /api/tagged_rows.
    /// </summary>
    public class Tagged : FmApi.ITableName
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string TableName() => "tagged_rows";
    }

    public class Photo
    {
        public int id { get; set; }
        public Bitmap Pic { get; set; }
        public DateTime Taken { get; set; }
    }

    public class FmApiTests : IDisposable
    {
        readonly int port = FreePort();
        DataService.DataService service;
        readonly FmApi api;

        public FmApiTests()
        {
            service = DataService.DataService.Start(port);
            api = new FmApi(service.Url);
        }

        public void Dispose() => service.Stop();

        /// <summary>
        /// Binds to port 0 to let the OS choose a free port, then releases it for the service.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static FmApi.sFieldInfo Field(string name, FmApi.E字段类型 type) => new FmApi.sFieldInfo { v名称 = name, v类型 = type };

        void LoginWithModule()
        {
            Assert.Equal(200, api.Login("admin", "admin").Code);
            Assert.Equal(200, api.F创建模块("Reading", new List<FmApi.sFieldInfo> {
                Field("Name", FmApi.E字段类型.String), Field("Value", FmApi.E字段类型.Int32), Field("When", FmApi.E字段类型.DateTime) }).Code);
        }

        /// <summary>
        /// Names alternate by parity ("even"/"odd") so searches can filter on them; returns the new
        /// record ids.
        /// </summary>
        int[] InsertValues(params int[] values)
            => values.Select(v => api.Insert(new Reading { Name = v % 2 == 0 ? "even" : "odd", Value = v }).Data).ToArray();

        [Fact]
        public void LoginLogoutAndToken()
        {
            var bad = api.Login("admin", "wrong");
            Assert.NotEqual(200, bad.Code);
            // A failed login must leave m_token unset.
            Assert.Null(api.m_token);
            var ok = api.Login("admin", "admin");
            Assert.Equal(200, ok.Code);
            Assert.Equal(ok.Data, api.m_token);
            Assert.Equal(200, api.F获取可访问表().Code);
            Assert.Equal(ok.Data, api.LastUrlData.token);

            // After logout the service answers 502 with a permission message; SetToken restores
            // access without logging in again.
            api.LoginOut();
            var refused = api.F获取可访问表();
            Assert.Equal(502, refused.Code);
            Assert.Equal("错误,无权限。", refused.Msg);
            api.SetToken(ok.Data);
            Assert.Equal(200, api.F获取可访问表().Code);
        }

        [Fact]
        public void ModulesTablesAndRules()
        {
            Assert.Equal(200, api.Login("admin", "admin").Code);
            var created = api.F创建模块("station", new List<FmApi.sFieldInfo> {
                Field("Name", FmApi.E字段类型.String), Field("Memo", FmApi.E字段类型.Text), Field("Pic", FmApi.E字段类型.Jpg) });
            Assert.Equal(200, created.Code);
            // The request body is expected to carry each field type name as text.
            Assert.Contains("\"类型\":\"Text\"", api.LastUrlData.postargs);
            Assert.Contains("\"类型\":\"Jpg\"", api.LastUrlData.postargs);
            Assert.Contains("station", api.F获取可访问表().Data);
            Assert.Equal(200, api.F更新存在表("station", "").Code);
            Assert.NotEqual(200, api.F更新存在表("nothing", "").Code);
            var rule = api.F获取表权限("station");
            Assert.Equal(200, rule.Code);
            Assert.Equal("station", rule.Data.表名);
            Assert.True(rule.Data.表修改);
            Assert.Equal(new[] { "Name", "Memo", "Pic" }, rule.Data.读取字段);
            Assert.NotEqual(200, api.F获取表权限("nothing").Code);
        }

        [Fact]
        public void InsertRecords()
        {
            LoginWithModule();
            var first = api.Insert(new Reading { Name = "a", Value = 1 });
            Assert.Equal(200, first.Code);
            var second = api.Insert("Reading", new Dictionary<string, object> { { "Name", "b" }, { "Value", 2 } });
            Assert.Equal(200, second.Code);
            Assert.NotEqual(first.Data, second.Data);
            var bad = api.Insert("Reading", new Dictionary<string, object> { { "Id", "x" } });
            Assert.Equal(500, bad.Code);
            Assert.Equal("id必须为数字", bad.Msg);
            Assert.NotEqual(200, api.Insert("nothing", new Dictionary<string, object> { { "Name", "c" } }).Code);
        }

        [Fact]
        public void SearchWithFiltersColumnsOrderAndPaging()
        {
            LoginWithModule();
            InsertValues(1, 2, 3, 4, 5);
            // Values 2–5 match, so Count is 4; ordered descending gives 5, 4, 3, 2, and offset 1
            // with limit 2 returns 4 and 3. Only Name is selected, so every Value comes back as 0.
            var r = api.Search<Reading>(new[] { "Value__gt__1" }, new[] { "Name" }, 1, 2, "Value__desc", true);
            Assert.Equal(200, r.Code);
            Assert.Equal(4, r.Count);
            Assert.Equal(new[] { "even", "odd" }, r.Data.Select(x => x.Name));
            Assert.Equal(new[] { 4, 3 }, r.Data.Select(x => x.id));
            Assert.All(r.Data, x => Assert.Equal(0, x.Value));

            // "Name__odd" matches the name equal to "odd" (values 1, 3, 5), and excluding 3 leaves
            // 5 and 1 in descending order.
            var odd = api.Search("Reading", new[] { "Name__odd", "Value__ne__3" }, null, 0, -1, "Value__desc").toRevSearch<Reading>();
            Assert.Equal(new[] { 5, 1 }, odd.Data.Select(x => x.Value));
            var like = api.Search<Reading>(new[] { "Name__like__ev%" });
            Assert.Equal(new[] { 2, 4 }, like.Data.Select(x => x.Value));
        }

        [Fact]
        public void SearchAllGetOneAndCount()
        {
            LoginWithModule();
            InsertValues(Enumerable.Range(1, 170).ToArray());
            // All 170 rows are expected back in insertion order.
            var all = api.SearchAll<Reading>();
            Assert.Equal(200, all.Code);
            Assert.Equal(Enumerable.Range(1, 170), all.Data.Select(x => x.Value));

            Assert.Equal(5, api.GetOne<Reading>(new[] { "Value__5" }).Data.Value);
            var none = api.GetOne<Reading>(new[] { "Value__999" });
            Assert.Equal(200, none.Code);
            Assert.Null(none.Data);
            // More than one match makes GetOne fail with 501, while no match succeeds with null
            // Data.
            Assert.Equal(501, api.GetOne<Reading>(new[] { "Value__lt__3" }).Code);
            // Values 101–170 give 70.
            Assert.Equal(70, api.Count<Reading>(new[] { "Value__gt__100" }).Count);
        }

        [Fact]
        public void UpdateRecords()
        {
            LoginWithModule();
            int id = InsertValues(1)[0];
            Assert.Equal(200, api.Update(new Reading { id = id, Name = "z", Value = 9 }).Code);
            var stored = api.GetOne<Reading>(new[] { "id__" + id }).Data;
            Assert.Equal(("z", 9), (stored.Name, stored.Value));

            var noId = api.Update(new NoId { Name = "x" });
            Assert.Equal((500, "类型中必须有ID字段"), (noId.Code, noId.Msg));

            // An anonymous object updates only Value, and the dictionary form updates only Name,
            // so both changes persist together.
            Assert.Equal(200, api.Update<Reading>(id, new { Value = 11 }).Code);
            Assert.Equal(200, api.Update("Reading", id, new Dictionary<string, object> { { "Name", "y" } }).Code);
            stored = api.GetOne<Reading>(new[] { "id__" + id }).Data;
            Assert.Equal(("y", 11), (stored.Name, stored.Value));
            Assert.NotEqual(200, api.Update("Reading", 999, new Dictionary<string, object> { { "Name", "y" } }).Code);
        }

        [Fact]
        public void DeleteRecord()
        {
            LoginWithModule();
            int id = InsertValues(1)[0];
            Assert.Equal(200, api.Delete("Reading", id).Code);
            Assert.Null(api.GetOne<Reading>(new[] { "id__" + id }).Data);
            // Deleting the same id again is expected to fail.
            Assert.NotEqual(200, api.Delete("Reading", id).Code);
        }

        [Fact]
        public void NamesFromAttributesAndInterfaces()
        {
            Assert.Equal(200, api.Login("admin", "admin").Code);
            api.F创建模块("pump", new List<FmApi.sFieldInfo> { Field("流量", FmApi.E字段类型.Int32), Field("名称", FmApi.E字段类型.String) });
            FmApi.RegClass(new Pump());
            int id = api.Insert(new Pump { Flow = 3, Name = "p1" }).Data;
            Assert.Contains("\"流量\":3", api.LastUrlData.postargs);
            api.Insert(new Pump { Flow = 5, Name = "p2" });

            var r = api.Search<Pump>(new[] { "Flow__gt__2" }, null, 0, 80, "Flow__desc");
            // The property filter is rewritten to the mapped column name and URL-escaped, and
            // orderby is rewritten the same way.
            Assert.Contains("filter=" + Uri.EscapeDataString("流量__gt__2"), api.LastUrlData.url);
            Assert.Contains("orderby=流量__desc", api.LastUrlData.url);
            Assert.Equal(new[] { ("p2", 5), ("p1", 3) }, r.Data.Select(p => (p.Name, p.Flow)));

            Assert.Equal(200, api.Update<Pump>(id, new { Flow = 7 }).Code);
            Assert.Equal("p1", api.GetOne<Pump>(new[] { "Flow__7" }).Data.Name);

            api.F创建模块("tagged_rows", new List<FmApi.sFieldInfo> { Field("Name", FmApi.E字段类型.String) });
            Assert.Equal(200, api.Insert(new Tagged { Name = "t" }).Code);
            Assert.EndsWith("/api/tagged_rows", api.LastUrlData.url);

            // A "parent:child" name splits into the parent table and "parent_child"; a name
            // without a colon is returned unchanged.
            Assert.Equal("order", FmApi.F获取主表名("order:item"));
            Assert.Equal("order_item", FmApi.F获取子表名("order:item"));
            Assert.Equal("order", FmApi.F获取子表名("order"));
        }

        [Fact]
        public void PicturesAndDatesRoundTrip()
        {
            Assert.Equal(200, api.Login("admin", "admin").Code);
            api.F创建模块("Photo", new List<FmApi.sFieldInfo> { Field("Pic", FmApi.E字段类型.Jpg), Field("Taken", FmApi.E字段类型.DateTime) });
            var pic = new Bitmap(3, 2);
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                    pic.SetPixel(x, y, Color.FromArgb(40 * x, 100 * y, 200));
            var taken = new DateTime(2024, 5, 6, 7, 8, 9).AddMilliseconds(500);
            Assert.Equal(200, api.Insert(new Photo { Pic = pic, Taken = taken }).Code);

            var back = api.GetOne<Photo>().Data;
            Assert.Equal(pic.Size, back.Pic.Size);
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                    Assert.Equal(pic.GetPixel(x, y).ToArgb(), back.Pic.GetPixel(x, y).ToArgb());
            // The 500 ms are expected to be dropped, so only whole seconds survive storage.
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), back.Taken);

            // Serializing and deserializing the returned object must keep the bitmap pixels.
            var again = JsonConvert.DeserializeObject<Photo>(JsonConvert.SerializeObject(back)).Pic;
            Assert.Equal(pic.GetPixel(2, 1).ToArgb(), again.GetPixel(2, 1).ToArgb());
        }

        [Fact]
        public void ReloginAfterTheDayChanged()
        {
            LoginWithModule();
            string first = api.m_token;
            // The restarted service no longer accepts the old token, and its module is recreated
            // through a second client.
            service.Stop();
            service = DataService.DataService.Start(port);
            var other = new FmApi(service.Url);
            other.Login("admin", "admin");
            other.F创建模块("Reading", new List<FmApi.sFieldInfo> { Field("Name", FmApi.E字段类型.String) });

            Assert.Equal(502, api.Search<Reading>().Code);
            // Setting the private login time to yesterday is expected to make the next call log in
            // again, giving a fresh non-empty token.
            typeof(FmApi).GetField("v登录时间", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(api, DateTime.Now.AddDays(-1));
            var r = api.Search<Reading>();
            Assert.Equal(200, r.Code);
            Assert.NotEqual(first, api.m_token);
            Assert.False(string.IsNullOrEmpty(api.m_token));
        }
    }

    public class JsonExTests
    {
        [Fact]
        public void DatesAndHex()
        {
            // This instance is discarded; the date assertions below expect the "yyyy-MM-dd
            // HH:mm:ss" format after an FmApi has been constructed.
            new FmApi("http://127.0.0.1:1");
            var json = JsonConvert.SerializeObject(new Reading { When = new DateTime(2024, 1, 2, 13, 4, 5) });
            Assert.Contains("\"When\":\"2024-01-02 13:04:05\"", json);
            Assert.Equal(new DateTime(2024, 1, 2, 13, 4, 5), JsonConvert.DeserializeObject<Reading>(json).When);
            // An unparsable date is expected to deserialize as DateTime.MinValue instead of
            // throwing.
            Assert.Equal(DateTime.MinValue, JsonConvert.DeserializeObject<Reading>("{\"When\":\"not a date\"}").When);
            // A length of −1 converts from the start index to the end, and each byte becomes two
            // upper-case hex digits.
            Assert.Equal("0AFF", JsonEx.Hex2Str(new byte[] { 0x0A, 0xFF }, 0, -1));
            Assert.Equal("FF", JsonEx.Hex2Str(new byte[] { 0x0A, 0xFF }, 1, 1));
        }
    }
}
