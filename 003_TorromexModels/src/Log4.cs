/*
 * Appends timestamped lines to text log files and echoes them to the console. An instance holds a
 * default file name, given or taken from the executable, which the two-argument SaveMessage passes
 * to the three-argument one. That overload writes under log\yyyyMMdd beside the executing
 * assembly. AddLgoToTXT writes bare lines into a log folder under the application base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Torromex.Models {
  public class Log4 {
    //log檔路徑
    private string m_file;
    private static object sem = new object();

    /// <summary>
    /// 建構式
    /// </summary>
    /// <param name="file">log檔路徑</param>
    public Log4(string file) {
      if (file == null || file.Length == 0) {
        // With no name given, the executable path is split at backslashes and the text before the
        // first dot is kept, so C:\app\Server.Host.exe gives Server.
        var name = Process.GetCurrentProcess().MainModule.FileName.Split('\\');
        file = name[name.Length - 1].Split('.')[0];
      }
      this.m_file = file;
    }

    /// <summary>
    /// 解構式
    /// </summary>
    ~Log4() {
    }

    /// <summary>
    /// 儲存訊息
    /// </summary>
    /// <param name="mode">型態</param>
    /// <param name="message">訊息</param>
    public void SaveMessage(string mode, string message) {
      this.SaveMessage(this.m_file, mode, message);
    }

    /// <summary>
    /// 儲存訊息
    /// </summary>
    /// <param name="file">file</param>
    /// <param name="mode">型態</param>
    /// <param name="message">訊息</param>
    public void SaveMessage(string file, string mode, string message) {
      string path = Assembly.GetExecutingAssembly().Location;
      // Strips the file name but keeps the trailing separator, so "log" lands in the assembly's
      // folder.
      path = path.Substring(0, path.Length - Path.GetFileName(path).Length);
      path += "log";

      //確認目錄存在
      if (!Directory.Exists(path)) {
        Directory.CreateDirectory(path);
      }

      path = path + "\\" + DateTime.Now.ToString("yyyyMMdd");

      //確認目錄存在
      if (!Directory.Exists(path)) {
        Directory.CreateDirectory(path);
      }

      var d = DateTime.Now.ToString("HH:mm:ss");

      // Fields are time, mode and message, tab-separated, ending in CRLF.
      string msg = d  + "\t" + mode + "\t" + message + "\r\n";

      path = path + "\\"  + $"{file}.log";

      // sem is static, so appends from every instance in the process are serialized; AddLgoToTXT
      // locks a different object.
      lock(sem) {
        File.AppendAllText(path, msg);
      }
      Console.Write(msg);
    }

    //==寫入log txt (name: log名稱, logstring 要寫入的文字)==
    static object obj = new object();
    public void AddLgoToTXT(string name, string logstring)
    {
      // Static, so writes to the same name from every instance serialize.
      lock (obj)
      {
        var logFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\log";
        // 日志文件  
        if (!Directory.Exists(logFilePath))
        {
          Directory.CreateDirectory(logFilePath);
        }
        logFilePath = logFilePath + "\\" + $"{name}.log";
        if (!File.Exists(logFilePath))
        {
          FileStream fs = File.Create(logFilePath);
          fs.Close();
          fs.Dispose();
        }
        // 创建或打开日志文件  
        using (var twLog = new StreamWriter(logFilePath, true))
        {
          twLog.WriteLine(logstring);
        }
      }
    }
  }

}
