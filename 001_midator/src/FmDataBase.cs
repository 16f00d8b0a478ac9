/*
 * Result types returned by FmApi. RevStr mirrors the JSON envelope the service sends, whose Data
 * is a string holding nested JSON; the other classes carry Code and Msg plus a typed Data or Count
 * built from it. Code 200 marks success; the client itself produces 500 for a bad id, 501 for
 * several matches in GetOne and 502 for transport or authorization failures.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace midator
{
    /// <summary>
    /// 服务器返回的的字符串
    /// </summary>
    public class RevStr
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 完整信息
        /// </summary>
        public string Data { get; set; }
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg { get; set; }
        /// <summary>
        /// 总记录数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 转换为搜索结果
        /// </summary>
        /// <returns>搜索结果</returns>
        public RevSearch<T> toRevSearch<T>() where T : class, new()
        {
            // Copies the status fields and parses Data as a JSON array of T; a null Data leaves
            // the result's Data null whatever the Code.
            RevSearch<T> revSearch = new RevSearch<T>();

            revSearch.Code = this.Code;
            revSearch.Msg = this.Msg;
            revSearch.Count = this.Count;
            if (this.Data != null)
            {
                revSearch.Data = JsonConvert.DeserializeObject<T[]>(Data);
            }

            return revSearch;
        }
    }
    /// <summary>
    /// 登录返回
    /// </summary>
    public class RevLogin
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// Token
        /// </summary>
        public string Data;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }

    /// <summary>
    /// Data is the new record's id, set only when Code is 200.
    /// </summary>
    public class RevInsert
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// id
        /// </summary>
        public int Data;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }

    /// <summary>
    /// Filled by Count with the total the server reports for the given filters.
    /// </summary>
    public class RevCount
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
        /// <summary>
        /// 总记录数
        /// </summary>
        public int Count;
    }
    /// <summary>
    /// 搜索返回
    /// </summary>
    public class RevSearch<T>
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 数据
        /// </summary>
        public T[] Data;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
        /// <summary>
        /// 总记录数
        /// </summary>
        public int Count;
    }

    /// <summary>
    /// GetOne never sets Count, so it stays 0; Data is null when nothing matched or the search
    /// failed.
    /// </summary>
    public class RevGetOne<T>
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 数据
        /// </summary>
        public T Data;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
        /// <summary>
        /// 总记录数
        /// </summary>
        public int Count;
    }

    /// <summary>
    /// 更新返回
    /// </summary>
    public class RevUpdate
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }
    /// <summary>
    /// Delete reads nothing from the reply beyond status and message.
    /// </summary>
    public class RevDelete
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }

    /// <summary>
    /// 创建表
    /// </summary>
    public class Rev创建表
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }

    /// <summary>
    /// Returned by F更新存在表 with status and message only.
    /// </summary>
    public class Rev更新表
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
    }

    /// <summary>
    /// Data is set only on code 200 and lists the tables the current token may access.
    /// </summary>
    public class Rev可访问表
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
        /// <summary>
        /// 数据
        /// </summary>
        public string[] Data;
    }

    /// <summary>
    /// Data stays null unless Code is 200.
    /// </summary>
    public class Rev表权限
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public int Code;
        /// <summary>
        /// 错误时信息
        /// </summary>
        public string Msg;
        /// <summary>
        /// 数据
        /// </summary>
        public s表权限 Data;


    }
    /// <summary>
    /// Filled by Json.NET, which matches JSON keys to these field names; the lists stay null when
    /// the reply leaves them out.
    /// </summary>
    public class s表权限
    {
        public string 表名;
        public bool 表创建;
        public bool 表读取;
        public bool 表修改;
        public bool 表删除;

        public List<string> 创建字段;
        public List<string> 读取字段;
        public List<string> 修改字段;
    }
}
