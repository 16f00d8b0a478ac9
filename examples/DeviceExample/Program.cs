/*
 * Every Device call returns a bool with its reason in an out string; Check prints both and exits
 * with code 1 at the first failure. Later steps therefore run only after the earlier ones
 * succeeded, and CloseDevice is skipped on any failure. The TCP branch bypasses OpenCom: it wraps
 * an already connected socket in Device.LOCKPORT and assigns it to m_port.
 */
using System;
using System.Net.Sockets;
using Torromex.Models;

// Writes a station name and channels, reads them back, puts live values, reads them, sets and
// reads the clock. Usage: DeviceExample.exe 127.0.0.1 <port>   or   DeviceExample.exe <serial port>
public static class Program
{
    static void Check(string what, bool ok, string msg)
    {
        Console.WriteLine(what + ": " + (ok ? "ok" : "failed " + msg));
        if (!ok) Environment.Exit(1);
    }

    public static void Main(string[] args)
    {
        var device = new Device { m_ver = Device.PVER.VER3, m_delay = 300 };
        string msg;
        if (args.Length >= 2)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(args[0], int.Parse(args[1]));
            device.m_port = new Device.LOCKPORT(socket);
        }
        else
        {
            // The third argument msg is read after OpenCom has filled it, because C# evaluates
            // arguments left to right. Every Check below relies on the same order.
            Check("OpenCom", device.OpenCom("", args.Length > 0 ? args[0] : "/dev/ttyS0", out msg), msg);
        }
        Check("WriteSN", device.WriteSN("气象站1", "空气温度,空气湿度,风向", DateTime.Now, out msg), msg);
        Check("Init", device.Init("", "", out msg), msg);
        Console.WriteLine("Station: " + device.m_pName);
        // Three values, one for each of the three channel names written by WriteSN, with 3 passed
        // as their count.
        Check("Write2V", device.Write2V(device.m_zhan, 42, new ushort[] { 215, 634, 900 }, 3, out msg), msg);
        Check("ReadReal", device.ReadReal(0, 0, out msg), msg);
        foreach (var channel in device.m_tongdao)
        {
            Console.WriteLine("  " + channel.name + ": " + channel.AD);
        }
        Check("SetTime", device.SetTime(DateTime.Now, out msg), msg);
        // GetTime takes the time by ref, so the variable needs a starting value.
        DateTime time = DateTime.MinValue;
        Check("GetTime", device.GetTime(ref time, out msg), msg);
        Console.WriteLine("Time: " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        device.CloseDevice();
    }
}
