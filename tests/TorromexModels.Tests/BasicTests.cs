/*
 * Pins Basic's static helpers, Log4 and Defer to exact expected outputs: checksums over fixed
 * frames, packed dates, hex and word conversion, display-text encoding, table export, firmware
 * image loading, stored settings and diagnostic text. The settings, TEMP-directory and log tests
 * write to places outside the test and leave what they write there.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Torromex.Models;
using Xunit;

namespace TorromexModels.Tests
{
    public class BasicTests
    {
        static readonly byte[] Digits = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Checksums()
        {
            // A Modbus read request whose last two bytes are its CRC, low byte first. With the
            // flag false CRC16 returns 0x0A84; with true the bytes swap to 0x840A.
            var frame = new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A };
            Assert.Equal(0x0A84, Basic.CRC16(frame, 0, 6, false));
            Assert.Equal(0x840A, Basic.CRC16(frame, 0, 6, true));
            Assert.True(Basic.CRC16校验(frame, 0, 8, false));
            // Changing one covered byte must make the check fail. The next assertion starts at
            // index 1, so the leading 0xAA lies outside the checked span.
            frame[3] = 1;
            Assert.False(Basic.CRC16校验(frame, 0, 8, false));
            Assert.True(Basic.CRC16校验(new byte[] { 0xAA, 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, 1, 8, false));
            Assert.Equal(0xF7, Basic.CRC_E5(Digits, 0, Digits.Length));
            // CRC_CCIT takes its start value first, and the seeds 0 and 0xFFFF must give different
            // results.
            Assert.Equal(0x2189, Basic.CRC_CCIT(0, Digits, Digits.Length));
            Assert.Equal(0x906E ^ 0xFFFF, Basic.CRC_CCIT(0xFFFF, Digits, Digits.Length));
        }

        [Fact]
        public void PackedDates()
        {
            var t = new DateTime(2023, 5, 17, 12, 34, 56);
            // Long2Date must invert Data2Long, and 0 must give 2000-01-01. DateByte lays the
            // fields out seconds first, with 2023 as 23 and a trailing 0.
            long packed = Basic.Data2Long(t);
            Assert.Equal(1566755000L, packed);
            Assert.Equal(t, Basic.Long2Date(packed));
            Assert.Equal(new DateTime(2000, 1, 1), Basic.Long2Date(0));
            Assert.Equal(new byte[] { 56, 34, 12, 17, 5, 23, 0 }, Basic.DateByte(packed));
        }

        [Fact]
        public void HexAndWords()
        {
            // Spaces and lower case are accepted, and a start index of 2 skips the leading xx. The
            // letter G makes parsing fail with a non-empty message.
            Assert.True(Basic.StrToHex("01 0A ff", 0, 0, out byte[] bytes, out string msg));
            Assert.Equal(new byte[] { 1, 0x0A, 0xFF }, bytes);
            Assert.True(Basic.StrToHex("xx0102", 2, 0, out bytes, out msg));
            Assert.Equal(new byte[] { 1, 2 }, bytes);
            Assert.False(Basic.StrToHex("010G", 0, 0, out bytes, out msg));
            Assert.NotEqual("", msg);
            Assert.Equal("01 AB ", Basic.Hex2Str(new byte[] { 1, 0xAB }, 0, -1, true));
            Assert.Equal("AB", Basic.Hex2Str(new byte[] { 1, 0xAB }, 1, 1, false));
            // Bytes pair up low byte first, so 0x34, 0x12 gives 0x1234. The odd 0x56 gets a zero
            // high byte, which is why INT2BYTE returns four bytes.
            ushort[] words = Basic.BYTE2INT(new byte[] { 0x34, 0x12, 0x56 });
            Assert.Equal(new ushort[] { 0x1234, 0x0056 }, words);
            Assert.Equal(new byte[] { 0x34, 0x12, 0x56, 0 }, Basic.INT2BYTE(words));
            Assert.Equal(-12.5, Basic.GetStringNum("温度-12.5℃"));
            Assert.Equal(0, Basic.GetStringNum("无"));
        }

        [Fact]
        public void DisplayTextEncoding()
        {
            byte[] ret = null;
            // A bracketed integer becomes 0, 67 and then the value high byte first: 300 = 0x012C
            // gives 1, 44. Text bytes pass through unchanged, and 0xFF, 0xFF ends the output.
            Assert.True(Basic.Str_fanyi("A[300]B", ref ret, false, out string msg));
            Assert.Equal(new byte[] { 0x41, 0, 67, 1, 44, 0x42, 0xFF, 0xFF }, ret);
            Assert.True(Basic.Str_fanyi("[12.3,7][-1.25,2]", ref ret, false, out msg));
            Assert.Equal(new byte[] { 0, 0x22, 0, 7, 0, 0x15, 0, 2, 0xFF, 0xFF }, ret);
            Assert.True(Basic.Str_fanyi("[12,7]", ref ret, false, out msg));
            Assert.Equal(new byte[] { 0, 0x20, 0, 7, 0xFF, 0xFF }, ret);
            // The Chinese character takes its two code-page 936 bytes. With the flag true, the
            // expected output for A[5] holds two more zero bytes before the 67.
            Assert.True(Basic.Str_fanyi("温[5]", ref ret, false, out msg));
            Assert.Equal(new byte[] { 0xCE, 0xC2, 0, 67, 0, 5, 0xFF, 0xFF }, ret);
            Assert.True(Basic.Str_fanyi("A[5]", ref ret, true, out msg));
            Assert.Equal(new byte[] { 0x41, 0, 0, 0, 67, 0, 5, 0xFF, 0xFF }, ret);
            Assert.False(Basic.Str_fanyi("a[b", ref ret, false, out msg));
            Assert.Equal("字符串[]不配对", msg);
        }

        [Fact]
        public void DataTableToFile()
        {
            var dt = new DataTable();
            dt.Columns.Add("name").Caption = "名称";
            dt.Columns.Add("value").Caption = "值";
            dt.Rows.Add("温度", 21.5);
            dt.Rows.Add("湿度", null);
            string path = Path.GetTempFileName();
            string msg = "";
            Assert.True(Basic.Datatable2File(dt, path, ref msg));
            // Captions form the header line, and a tab follows every cell, the last included.
            // Lines end in CRLF, the null value gives an empty cell, and the file is read back as
            // code page 936.
            Assert.Equal("名称\t值\t\r\n温度\t21.5\t\r\n湿度\t\t\r\n", File.ReadAllText(path, Encoding.GetEncoding(936)));
        }

        [Fact]
        public void FirmwareImages()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string txt = Path.Combine(dir, "fw.txt");
            File.WriteAllText(txt, "@8000\r\n01 02 03\r\n@8010\r\nAA\r\nq\r\n");
            // Image index 0 stands for address 0x8000: the bytes after @8000 land at index 0 and
            // the byte after @8010 at index 0x10. Every byte not written stays 0xFF.
            Assert.True(Basic.LoadMSP430File(txt, out byte[] image, out string msg));
            Assert.Equal(261888, image.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, image.Take(4));
            Assert.Equal(0xAA, image[0x10]);
            // LF line ends and a block at @1800, below 0x8000, must still load and must leave the
            // bytes from 0x8000 unchanged.
            File.WriteAllText(txt, "@1800\n11 22\n@8000\n01 02 03\n@8010\nAA\nq\n");
            Assert.True(Basic.LoadMSP430File(txt, out image, out msg), msg);
            Assert.Equal(new byte[] { 1, 2, 3, 0xFF }, image.Take(4));
            Assert.Equal(0xAA, image[0x10]);

            string hex = Path.Combine(dir, "fw.hex");
            File.WriteAllText(hex, ":020000040000FA\r\n:048000000102030472\r\n:0280040005066F\r\n:00000001FF\r\n");
            Assert.True(Basic.LoadMSP430File(hex, out image, out msg));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xFF }, image.Take(7));
            // Without a type-04 record the upper address is 0. After the record that sets it to 1,
            // address 0x10000 lands at index 0x10000 - 0x8000 = 0x8000.
            File.WriteAllText(hex, ":048000000102030472\n:01801000AAC5\n:021800001122B3\n:020000040001F9\n:02000000556643\n:00000001FF\n");
            Assert.True(Basic.LoadMSP430File(hex, out image, out msg));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, image.Take(5));
            Assert.Equal(new byte[] { 0xFF, 0xAA, 0xFF }, image.Skip(0xF).Take(3));
            Assert.Equal(new byte[] { 0x55, 0x66, 0xFF }, image.Skip(0x8000).Take(3));

            // A missing file fails either way, but the message differs between the .txt and the
            // .bin path.
            Assert.False(Basic.LoadMSP430File(Path.Combine(dir, "none.txt"), out image, out msg));
            Assert.Equal("文件不存在！", msg);
            Assert.False(Basic.LoadMSP430File(Path.Combine(dir, "fw.bin"), out image, out msg));
            Assert.Equal("文件不存在", msg);
        }

        [Fact]
        public void RegistrySettings()
        {
            Basic.Appname = "TorromexModelsTests";
            Basic.SaveSetting("Port", "Baud", "9600");
            Assert.Equal("9600", Basic.GetSetting("Port", "Baud", "0"));
            Assert.Equal("none", Basic.GetSetting("Port", "Missing", "none"));

            using (var form = new Form { Name = "MainForm" })
            {
                var panel = new Panel { Name = "panel" };
                var box = new TextBox { Name = "txtAddress" };
                panel.Controls.Add(box);
                form.Controls.Add(panel);
                // The control overload keys by the form's name and the control's name, skipping
                // the panel between them. The read through the string overload below confirms
                // this.
                Basic.SaveSetting(box, "127.0.0.1");
                Assert.Equal("127.0.0.1", Basic.GetSetting(box, ""));
                Assert.Equal("127.0.0.1", Basic.GetSetting("MainForm", "txtAddress", ""));
            }
        }

        [Fact]
        public void Diagnostics()
        {
            string text = Basic.GetExceptionMsg(new InvalidOperationException("boom"), "extra");
            Assert.Contains("【异常类型】：InvalidOperationException", text);
            Assert.Contains("【异常信息】：boom", text);
            Assert.Contains("【未处理异常】：extra", Basic.GetExceptionMsg(null, "extra"));

            string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // DebugTXT is expected to write debug.txt under TEMP. Pointing this process's TEMP at
            // a fresh folder makes the probe line the only line in that file.
            Environment.SetEnvironmentVariable("TEMP", temp);
            Basic.DebugTXT("probe", "42");
            string[] lines = File.ReadAllLines(Path.Combine(temp, "debug.txt"));
            Assert.Single(lines);
            Assert.All(lines, l => Assert.EndsWith("\tprobe\t42", l));
        }

        [Fact]
        public void Logs()
        {
            string name = "unit" + Guid.NewGuid().ToString("N");
            // SaveMessage writes beside the assembly, under a log folder dated yyyyMMdd, one line
            // of time, mode and message separated by tabs.
            new Log4(name).SaveMessage("mode", "message");
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Log4).Assembly.Location), "log", DateTime.Now.ToString("yyyyMMdd"));
            string line = File.ReadAllText(Path.Combine(folder, name + ".log"));
            Assert.Matches(@"^\d\d:\d\d:\d\d\tmode\tmessage\r\n$", line);

            var log = new Log4("x");
            // AddLgoToTXT names its file after its first argument, not after the constructor's x,
            // and appends one line per call.
            log.AddLgoToTXT(name, "first");
            log.AddLgoToTXT(name, "second");
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", name + ".log");
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(path));
        }

        [Fact]
        public void DeferRunsInOrder()
        {
            var order = new StringBuilder();
            // The constructor's action runs first, then each added action in order, and none runs
            // before Run.
            var defer = new Defer(() => order.Append('a'));
            defer.Add(() => order.Append('b'));
            defer.Add(() => order.Append('c'));
            Assert.Equal("", order.ToString());
            defer.Run();
            Assert.Equal("abc", order.ToString());
        }
    }
}
