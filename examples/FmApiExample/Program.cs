/*
 * Walks a data-service client through one full record cycle: log in, declare a Sensor module,
 * insert two records, search them, update the first, delete the second and count what is left. The
 * declared fields Name and Value match the Sensor properties. Each Insert returns the new record's
 * id in Data, and those ids drive the later Update and Delete. Show only prints each result, so
 * unlike the device example a failing step does not stop the steps after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using midator;

// Logs in, creates a module, inserts, searches, updates, deletes and counts.
// Usage: dotnet run --project examples/FmApiExample -- http://127.0.0.1:3001 admin admin
public class Sensor
{
    /// <summary>
    /// Left unset on insert and not declared among the module fields. It is set from the id
    /// returned by the first Insert before Update.
    /// </summary>
    public int id { get; set; }
    public string Name { get; set; }
    public int Value { get; set; }
}

public static class Program
{
    static void Show(string what, int code, string msg, object data = null)
        => Console.WriteLine($"{what}: Code={code} Msg={msg} {data}");

    public static void Main(string[] args)
    {
        var api = new FmApi(args.Length > 0 ? args[0] : "http://127.0.0.1:3001");
        var login = api.Login(args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "admin");
        Show("Login", login.Code, login.Msg, login.Data);

        var fields = new List<FmApi.sFieldInfo> {
            new FmApi.sFieldInfo { v名称 = "Name", v类型 = FmApi.E字段类型.String, v索引 = true },
            new FmApi.sFieldInfo { v名称 = "Value", v类型 = FmApi.E字段类型.Int32 } };
        var created = api.F创建模块("Sensor", fields);
        Show("F创建模块", created.Code, created.Msg);

        var first = api.Insert(new Sensor { Name = "temperature", Value = 21 });
        Show("Insert", first.Code, first.Msg, first.Data);
        var second = api.Insert(new Sensor { Name = "humidity", Value = 64 });
        Show("Insert", second.Code, second.Msg, second.Data);

        var found = api.Search<Sensor>(new[] { "Value__gt__10" }, null, 0, 80, "Value__desc", true);
        // found.Data may be null, so an empty array stands in to keep Select from throwing. Each
        // record prints as id:Name=Value.
        Show("Search", found.Code, found.Msg, string.Join(", ", (found.Data ?? new Sensor[0]).Select(s => $"{s.id}:{s.Name}={s.Value}")));

        var updated = api.Update(new Sensor { id = first.Data, Name = "temperature", Value = 23 });
        Show("Update", updated.Code, updated.Msg);
        // Delete names the module as a string and takes the id returned by the second Insert.
        var deleted = api.Delete("Sensor", second.Data);
        Show("Delete", deleted.Code, deleted.Msg);

        var count = api.Count<Sensor>();
        Show("Count", count.Code, count.Msg, count.Count);
    }
}
