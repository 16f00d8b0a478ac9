/*
 * Exercises the Device protocol class against a local Station started on an ephemeral port,
 * checking register, coil, file-record, clock, identity, history, phone/SMS and calibration
 * operations for the PVER.VER3 and PVER.VER4 protocol versions. Each test builds its own Device
 * through Connect or ConnectClient, or a serial link bridged to the same station, and then
 * round-trips values. Most writes use unit 2, and results are checked through the out message,
 * which every assertion prints when a call fails. Dispose stops the station after each test,
 * because xUnit creates a new class instance for every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic;
using Torromex.Models;
using Xunit;
using static Torromex.Models.Device;

namespace TorromexModels.Tests
{
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Port 0 asks for any free port, which Connect and ConnectClient later read from
        /// station.Port; the name "station1" is the client id that ConnectClient must match.
        /// </summary>
        readonly Station.Station station = Station.Station.Start(0, "station1");
        /// <summary>
        /// Shared out/ref target for every device call's error message, passed as the assertion
        /// text so failures show why.
        /// </summary>
        string msg;

        public void Dispose() => station.Stop();

        /// <summary>
        /// Wraps a raw TCP socket so the device speaks with the version-specific framing; when
        /// channels is given, the channel list is loaded by ReadName, which must succeed.
        /// </summary>
        Device Connect(PVER ver, string channels = null)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, station.Port);
            // The 300 ms delay is the same value that OpenCom is expected to set in SerialLine.
            var device = new Device { m_port = new LOCKPORT(socket), m_delay = 300, m_ver = ver };
            if (channels != null) Assert.True(device.ReadName(channels, out msg));
            return device;
        }

        /// <summary>
        /// Builds a device over a TcpClient instead of a Socket; raw sets m_Tran and clientId sets
        /// m_ClientID, which NetworkTransports uses to check the id-routed path.
        /// </summary>
        Device ConnectClient(bool raw, string clientId)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, station.Port);
            return new Device { m_port = new LOCKPORT(client), m_delay = 300, m_Tran = raw, m_ClientID = clientId };
        }

        /// <summary>
        /// Splits a value into two 16-bit words with the low word first, e.g. 70000 gives {4464, 1}
        /// since 70000 = 1·65536 + 4464; this is the order used for timestamps written to registers
        /// and file records.
        /// </summary>
        static ushort[] Words(long value) => new[] { (ushort)(value % 65536), (ushort)(value / 65536) };

        /// <summary>
        /// Reads a single holding register from unit 2 and fails the test with the device message
        /// if the read fails.
        /// </summary>
        ushort ReadOne(Device d, ushort register)
        {
            Assert.True(d.Read2V(2, register, 1, out ushort[] v, out msg), msg);
            return v[0];
        }

        [Fact]
        public void NetworkTransports()
        {
            var d = Connect(PVER.VER3);
            Assert.True(d.Write1V(2, 100, 1234, out msg), msg);
            Assert.Equal(1234, ReadOne(d, 100));
            // Fourteen words (3, 6, …, 42) check that a multi-register write and read keep every
            // word in order.
            ushort[] words = Enumerable.Range(1, 14).Select(i => (ushort)(i * 3)).ToArray();
            Assert.True(d.Write2V(2, 200, words, words.Length, out msg), msg);
            Assert.True(d.Read2V(2, 200, 14, out ushort[] back, out msg), msg);
            Assert.Equal(words, back);

            // A raw-mode client reads the register written through the first socket, so both
            // transports reach the same register store.
            Assert.Equal(1234, ReadOne(ConnectClient(true, null), 100));
            Assert.Equal(1234, ReadOne(ConnectClient(false, "station1"), 100));
            // A client id that does not match the station name is expected to fail with the
            // message checked on the next line.
            Assert.False(ConnectClient(false, "other").Read2V(2, 100, 1, out back, out msg));
            Assert.Equal("other is not connected", msg);

            var socket = (Socket)d.m_port.port;
            // While the port lock is held, CloseDevice is expected to refuse and return false;
            // only after Release does closing succeed, clear m_port and disconnect the socket.
            d.m_port.WaitPort();
            Assert.False(d.CloseDevice());
            d.m_port.Release();
            Assert.True(d.CloseDevice());
            Assert.Null(d.m_port);
            Assert.False(socket.Connected);
            // With m_port cleared, SendData is expected to fail immediately with the message
            // checked below instead of throwing.
            Assert.False(d.SendData(new byte[8], 100, 8, true, out msg));
            Assert.Equal("m_port为null", msg);
        }

        [Fact]
        public void SerialLine()
        {
            // A unique temp path keeps parallel or repeated runs from colliding on the pty
            // symlink.
            string link = Path.Combine(Path.GetTempPath(), "station-" + Guid.NewGuid().ToString("N"));
            // socat joins a pseudo-terminal to the station's TCP port, so the serial code path
            // talks to the same station as the socket tests.
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} tcp:127.0.0.1:{station.Port}") { UseShellExecute = false });
            try
            {
                // Waits at most 100 × 50 ms = 5 s for socat to create the link before opening it.
                for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
                var d = new Device { m_ver = PVER.VER3 };
                // The settings string is baud, parity, data bits, stop bits; opening is expected
                // to set m_delay to 300.
                Assert.True(d.OpenCom("9600,e,8,1", link, out msg), msg);
                Assert.Equal(300, d.m_delay);
                Assert.True(d.Write1V(2, 100, 4321, out msg), msg);
                Assert.Equal(4321, ReadOne(d, 100));
                Assert.True(d.CloseDevice());

                // The serial port is closed underneath the device, and the following write is
                // still expected to succeed.
                Assert.True(d.OpenCom("9600,n,8,1", link, out msg), msg);
                ((System.IO.Ports.SerialPort)d.m_port.port).Close();
                Assert.True(d.Write1V(2, 100, 4322, out msg), msg);
                // Exactly one free slot on the port semaphore proves the write released its lock:
                // the first zero-wait take succeeds, the second fails, and Release hands the slot
                // back.
                Assert.True(d.m_port.sem.WaitOne(0));
                Assert.False(d.m_port.sem.WaitOne(0));
                d.m_port.Release();

                // Three fields instead of four are expected to be rejected with the settings error
                // message.
                Assert.False(d.OpenCom("9600,e,8", link, out msg));
                Assert.Equal("设置参数错误", msg);
                Assert.False(d.OpenCom("", "/dev/no-such-port", out msg));
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.Contains("No such file", msg);
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void IdentityAndChannels()
        {
            var d = Connect(PVER.VER3);
            // The channel list mixes a full-width comma, an ASCII comma and a space; Init on a
            // second connection is expected to return the three names split and trimmed.
            Assert.True(d.WriteSN("站点A1", "空气温度，空气湿度, 风向", DateTime.Now, out msg), msg);
            var fresh = Connect(PVER.VER3);
            Assert.True(fresh.Init("", "", out msg), msg);
            Assert.Equal("站点A1", fresh.m_pName);
            Assert.Equal(new[] { "空气温度", "空气湿度", "风向" }, fresh.m_tongdao.Select(t => t.name));

            // A VER4 device is expected to report that it needs initialisation until the
            // channel-type words at register 5120 are written.
            var v4 = Connect(PVER.VER4);
            Assert.False(v4.ReadName("", out msg));
            Assert.StartsWith("您的设备需要进行初始化", msg);
            // Type words {1, 1, 2, 5} are expected to yield four channels, with the two equal
            // codes distinguished by the suffixes 1 and 2.
            Assert.True(v4.Write2V(2, 5120, new ushort[] { 1, 1, 2, 5 }, 4, out msg));
            Assert.True(v4.ReadName("", out msg), msg);
            Assert.Equal(new[] { "空气温度1", "空气温度2", "空气湿度", "风向" }, v4.m_tongdao.Select(t => t.name));

            var id = new DateTime(2024, 3, 4, 5, 6, 7);
            Assert.True(v4.WriteSN("站点B", "空气温度", id, out msg), msg);
            // The identity timestamp is also placed at register 0x2013, low word first, so that
            // ReadSN returns exactly this m_ID.
            Assert.True(v4.Write2V(2, 0x2013, Words(Basic.Data2Long(id)), 2, out msg));
            Assert.True(v4.ReadSN(out msg), msg);
            Assert.Equal("站点B", v4.m_pName);
            Assert.Equal(id, v4.m_ID);

            // SetPlant replaces the name and channels locally, and each new channel is expected to
            // get one decimal place.
            v4.SetPlant("P", new[] { "a", "b" });
            Assert.Equal("P", v4.m_pName);
            Assert.Equal(new[] { 1, 1 }, v4.m_tongdao.Select(t => t.xiaoshu));
        }

        [Fact]
        public void LiveReadingsVer3()
        {
            var d = Connect(PVER.VER3);
            // Five channels are declared, and Init then rebuilds m_tongdao from them before the
            // readings are written from register 42.
            Assert.True(d.WriteSN("S", "空气温度,风向,#雨量,雨量高,空气湿度", DateTime.Now, out msg), msg);
            Assert.True(d.Write2V(2, 8448 + 4, new ushort[] { 2, 1 }, 2, out msg));
            Assert.True(d.Init("", "", out msg), msg);
            // Expected mapping: 2150 becomes "21.5", the pair {0x0010, 0x0001} read low word first
            // is 16 + 65536 = 65552 and becomes "6555.2", the '#'-prefixed channel adds no output
            // of its own so the next channel shows "--", and 634 becomes "63.4".
            Assert.True(d.Write2V(2, 42, new ushort[] { 2150, 900, 0x0010, 0x0001, 634 }, 5, out msg));
            // The VER3 GPS text is expected to come from this saved setting, not from the device.
            Interaction.SaveSetting("DTLV5", "Setting", "经纬度", "30.5/120.1");
            Assert.True(d.ReadReal(0, 0, out msg), msg);
            Assert.Equal(new[] { "21.5", "东风", "6555.2", "--", "63.4" }, d.m_tongdao.Select(t => t.AD));
            Assert.Equal("30.5/120.1", d.m_GPS);

            // Switching the first two channels to MODE_MODBUS with their own unit and address
            // makes ReadReal read registers 300 and 301 directly, so 1234 and 77 become "12.34"
            // and "7.7".
            d.m_tongdao[0].mode = MODE.MODE_MODBUS;
            d.m_tongdao[0].zhan = 5;
            d.m_tongdao[0].address = 300;
            d.m_tongdao[1].zhan = 6;
            d.m_tongdao[1].address = 301;
            d.m_tongdao = d.m_tongdao.Take(2).ToArray();
            Assert.True(d.Write2V(2, 300, new ushort[] { 1234, 77 }, 2, out msg));
            Assert.True(d.ReadReal(0, 0, out msg), msg);
            Assert.Equal(new[] { "12.34", "7.7" }, d.m_tongdao.Select(t => t.AD));
        }

        [Fact]
        public void LiveReadingsVer4()
        {
            var d = Connect(PVER.VER4, "空气温度,风速,风向");
            // The expected GPS string fits two 32-bit values read high word first and divided by
            // one million: 0x0001E848 = 125000 gives 0.125, and 1838·65536 + 44832 = 120500000
            // gives 120.5.
            Assert.True(d.Write2V(2, 42, new ushort[] { 0x0001, 0xE848, 1838, 44832, 215, 35, 900 }, 7, out msg));
            Assert.True(d.ReadReal(0, 0, out msg), msg);
            Assert.Equal(new[] { "21.50", "0.30", "东风" }, d.m_tongdao.Select(t => t.AD));
            Assert.Equal("0.125/120.5", d.m_GPS);
        }

        [Fact]
        public void Clock()
        {
            foreach (var ver in new[] { PVER.VER3, PVER.VER4 })
            {
                var d = Connect(ver);
                Assert.True(d.SetTime(DateTime.Now, out msg), msg);
                DateTime read = DateTime.MinValue;
                Assert.True(d.GetTime(ref read, out msg), msg);
                // The tolerance of −1 to 3 seconds covers the round trip and seconds-level
                // truncation of the device clock.
                Assert.InRange((DateTime.Now - read).TotalSeconds, -1, 3);
                Assert.True(d.SetTime(new DateTime(2024, 3, 4, 5, 6, 7), out msg), msg);
                Assert.True(d.GetTime(ref read, out msg), msg);
                Assert.InRange((read - new DateTime(2024, 3, 4, 5, 6, 7)).TotalSeconds, 0, 2);
            }
        }

        [Fact]
        public void UnsupportedVersion()
        {
            // An undefined version value; Connect's ReadName with a non-empty list is still
            // expected to succeed, while the version-dependent calls below fail with their own
            // messages.
            var d = Connect((PVER)7, "a");
            DateTime t = DateTime.MinValue;
            Assert.False(d.GetTime(ref t, out msg));
            Assert.Equal("不支持的版本号!\n", msg);
            Assert.False(d.ReadReal(0, 0, out msg));
            Assert.Equal("不支持的版本号!\n", msg);
            Assert.False(d.ReadName("", out msg));
            Assert.Equal("不支持的版本\n", msg);
        }

        [Fact]
        public void HistoryVer3()
        {
            var d = Connect(PVER.VER3, "空气温度,风向,空气湿度");
            // With these two words at register 74, GetHistoryCount is expected to report 100
            // records.
            Assert.True(d.Write2V(2, 74, new ushort[] { 0, 1000 }, 2, out msg));
            long count = 0;
            Assert.True(d.GetHistoryCount(ref count, out msg), msg);
            Assert.Equal(100, count);

            var first = new DateTime(2024, 3, 4, 10, 17, 42);
            for (int r = 0; r < 3; r++)
            {
                // Each 5-word record is a low-word-first timestamp and three channel values,
                // written at file offset r·5.
                var record = Words(Basic.Data2Long(first.AddMinutes(r))).Concat(new ushort[] { (ushort)(215 + r), 900, 634 }).ToArray();
                Assert.True(d.WriteFile(2, 0, (ushort)(r * 5), 5, record, out msg), msg);
            }
            var ret = new string[5];
            // Index 1 selects the second record, one minute after the first; the null in the
            // second slot is expected alongside the three formatted values.
            Assert.True(d.GetHistory(1, ret, out msg), msg);
            Assert.Equal(new[] { "2024-03-04 10:18:42", null, "21.6", "东风", "63.4" }, ret);

            Assert.True(d.GetHistoryStartTime(out msg), msg);
            Assert.Equal(first, d.m_startTime);
            // Eight words at 0x7FF7 give year through second plus two further words; the expected
            // start time drops minutes and seconds while the step is 3600.
            Assert.True(d.WriteFile(2, 0xF, 0x7FF7, 8, new ushort[] { 2024, 5, 6, 7, 8, 9, 0, 3600 }, out msg), msg);
            Assert.True(d.GetHistoryStartTime(out msg), msg);
            Assert.Equal((new DateTime(2024, 5, 6, 7, 0, 0), 3600L), (d.m_startTime, d.m_savestep));
            // 0x7FFD is six words past 0x7FF7, so these two words replace the 3600 step with 300,
            // and the start time is then expected to keep the minute.
            Assert.True(d.WriteFile(2, 0xF, 0x7FFD, 2, new ushort[] { 0, 300 }, out msg), msg);
            Assert.True(d.GetHistoryStartTime(out msg), msg);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 0), d.m_startTime);

            // Clearing is expected to set registers 79 and 88 to 1, while ClearUpData sets
            // register 79 to 6.
            Assert.True(d.ClearData(out msg), msg);
            Assert.Equal((1, 1), (ReadOne(d, 79), ReadOne(d, 88)));
            Assert.True(d.ClearUpData(out msg), msg);
            Assert.Equal(6, ReadOne(d, 79));
        }

        [Fact]
        public void HistoryVer4AndSaveStep()
        {
            var d = Connect(PVER.VER4, "空气温度,风速");
            var t = new DateTime(2024, 3, 4, 10, 17, 42);
            // The VER4 record is 8 words: timestamp, two GPS words per coordinate (high word
            // first), then two channel values.
            var record = Words(Basic.Data2Long(t)).Concat(new ushort[] { 0x0001, 0xE848, 1838, 44832, 215, 35 }).ToArray();
            Assert.True(d.WriteFile(2, 0, 8, 8, record, out msg), msg);
            var ret = new string[4];
            Assert.True(d.GetHistory(1, ret, out msg), msg);
            Assert.Equal(t, DateTime.Parse(ret[0]));
            Assert.Equal(new[] { "0.125/120.5", "21.5", "0.35" }, ret.Skip(1));

            // VER4 clears through registers 98 and 107 instead of VER3's 79 and 88.
            Assert.True(d.ClearData(out msg), msg);
            Assert.Equal((1, 1), (ReadOne(d, 98), ReadOne(d, 107)));
            foreach (var ver in new[] { PVER.VER3, PVER.VER4 })
            {
                d.m_ver = ver;
                long step = 0;
                // For both versions a step of 62 is expected to read back as 60.
                Assert.True(d.SetSaveStep(62, out msg), msg);
                Assert.True(d.GetSaveStep(ref step, out msg), msg);
                Assert.Equal(60, step);
            }
        }

        [Fact]
        public void PhoneAndSms()
        {
            var d = Connect(PVER.VER4);
            Assert.True(d.SetPhone(1, "861380013800", ref msg), msg);
            Assert.True(d.SetPhone(2, "861390013900", ref msg), msg);
            string txt = "";
            Assert.True(d.GetPhone(1, ref txt, ref msg), msg);
            Assert.Equal("861380013800", txt);
            // A shorter number over a longer one leaves trailing NUL padding, which is why the
            // read-back is trimmed.
            Assert.True(d.SetPhone(1, "10086", ref msg), msg);
            txt = "";
            Assert.True(d.GetPhone(1, ref txt, ref msg), msg);
            Assert.Equal("10086", txt.TrimEnd('\0'));

            Assert.True(d.SetSMS(0, 30, "温度过高", ref msg), msg);
            long jg = 0;
            txt = "";
            Assert.True(d.GetSMS(0, ref jg, ref txt, ref msg), msg);
            Assert.Equal((30L, "温度过高"), (jg, txt));
            Assert.True(d.SetSMS(1, 0, "温度过低请检查", ref msg), msg);
            txt = "";
            Assert.True(d.GetSMS(1, ref jg, ref txt, ref msg), msg);
            Assert.Equal((0L, "温度过低请检查"), (jg, txt));

            // Phone and SMS calls are expected to fail for VER3 with the unsupported-function
            // message.
            d.m_ver = PVER.VER3;
            Assert.False(d.GetPhone(1, ref txt, ref msg));
            Assert.Equal("此版本不支持此功能!", msg);
            Assert.False(d.SetPhone(1, "1", ref msg));
            Assert.False(d.GetSMS(0, ref jg, ref txt, ref msg));
        }

        [Fact]
        public void CalibrationTables()
        {
            var d = Connect(PVER.VER3, "空气温度,空气湿度");
            // Expected layout: word 0 is 3, where the pairs start; words 1 and 2 are 7 and 9,
            // where each channel's pairs end; each pair stores the raw value and the value ×10
            // (10.5 → 105, 20 → 200, 5.5 → 55), and comma, full-width comma and tab all split a
            // pair.
            ushort[] table = d.WriteAdJust("[通道1]\r\n100,10.5\r\n200，20\r\n[通道2]\r\n50\t5.5\r\n", 0, out msg);
            Assert.Equal(new ushort[] { 3, 7, 9, 100, 105, 200, 200, 50, 55 }, table);
            Assert.True(d.Write2V(2, 0x3000, table, table.Length, out msg));
            string text = "";
            Assert.True(d.ReadAdJust(ref text, out msg), msg);
            // Reading back normalises every separator to an ASCII comma.
            Assert.Equal("[通道1]\r\n100,10.5\r\n200,20\r\n[通道2]\r\n50,5.5\r\n", text);

            Assert.Null(d.WriteAdJust("[1]\r\n100,10.55", 0, out msg));
            Assert.Equal("第2行有问题,当前通道小数位过多,最多支持:1,行内容:100,10.55", msg);
            Assert.Null(d.WriteAdJust("100,1", 0, out msg));
            Assert.Equal("必须有通道编号!", msg);
            // A two-word table whose header cannot be parsed is expected to be rejected by
            // ReadAdJust.
            Assert.True(d.Write2V(2, 0x3000, new ushort[] { 3, 300 }, 2, out msg));
            Assert.False(d.ReadAdJust(ref text, out msg));
            Assert.Equal("校正表表头错误!", msg);
        }

        [Fact]
        public void Reboot()
        {
            var d = Connect(PVER.VER3);
            // Reboot is expected to write 2 to register 79 on VER3 and to be refused on VER4.
            Assert.True(d.Reboot(out msg));
            Assert.Equal(2, ReadOne(d, 79));
            d.m_ver = PVER.VER4;
            Assert.False(d.Reboot(out msg));
            Assert.Equal("不支持的功能！", msg);
        }

        [Fact]
        public void CoilsInputsAndFileRecords()
        {
            var d = Connect(PVER.VER3);
            Assert.True(d.Write1DO(2, 10, true, out msg), msg);
            // ReadDO is expected to return false while coil 10 is set and true once it is cleared.
            Assert.False(d.ReadDO(2, 10, out msg));
            Assert.True(d.Read2DO(2, 10, 1, out bool[] coils, out msg));
            Assert.True(coils[0]);
            Assert.True(d.Write1DO(2, 10, false, out msg), msg);
            Assert.True(d.ReadDO(2, 10, out msg), msg);

            var pattern = new[] { true, false, true, true, false, false, false, true, false, true, true, false, false, false, false, true, true };
            // Seventeen coils cross a byte boundary, so packing and unpacking of the partial last
            // byte is checked.
            Assert.True(d.Write2DO(2, 20, pattern.Length, pattern, out msg), msg);
            Assert.True(d.Read2DO(2, 20, pattern.Length, out coils, out msg), msg);
            Assert.Equal(pattern, coils);
            bool[] inputs = null;
            Assert.True(d.ReadDI(2, 20, 8, ref inputs, ref msg), msg);
            Assert.Equal(pattern.Take(8), inputs.Take(8));
            // The input array may be longer than requested, so only the first 17 entries are
            // compared.
            Assert.True(d.ReadDI(2, 20, 17, ref inputs, ref msg), msg);
            Assert.Equal(pattern, inputs.Take(17));

            Assert.True(d.Write2V(2, 300, new ushort[] { 7, 8, 9 }, 3, out msg));
            Assert.True(d.ReadAI(2, 300, 3, out ushort[] registers, out msg), msg);
            Assert.Equal(new ushort[] { 7, 8, 9 }, registers.Take(3));

            var words = new ushort[] { 11, 22, 33, 44, 55, 66 };
            Assert.True(d.WriteFile(2, 0, 32766, 6, words, out msg), msg);
            // A 2 in m_OneReadByte makes the six-word file read at 32766 go in smaller chunks, and
            // the result must still match.
            d.m_OneReadByte = 2;
            Assert.True(d.ReadFile(2, 0, 32766, 6, out ushort[] back, out msg), msg);
            Assert.Equal(words, back);
            // Record 32768 is expected to be rejected before any request is sent.
            Assert.False(d.ReadFile(2, 0, 32768, 1, out back, out msg));
            Assert.Equal("读取文件不能大于32768!", msg);
        }
    }
}
