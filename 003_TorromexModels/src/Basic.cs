/*
 * Static helpers used across the program: several checksum routines over byte ranges, packing a
 * date and time into one integer and back, and conversion between hex text, byte arrays and 16-bit
 * words. They also load memory images from text or Intel HEX files into a 0xFF-filled buffer,
 * write small text logs, and store settings per control. Most methods stand alone, but a few form
 * chains: CRC16校验 calls CRC16, and LoadMSP430File hands off to LoadTxTFile or LoadHEXFile.
 * LoadTxTFile parses hex through StrToHex, LoadHEXFile uses the private record helpers and
 * AddLgoToTXT, and Str_fanyi reads numbers with GetStringNum. The settings methods share the
 * static Appname, and DateByte and Long2Date read the bit layout that Data2Long writes.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Data;
using System.IO;
using Microsoft.VisualBasic;
using System.Linq.Expressions;

namespace Torromex.Models
{
    public static class Basic
    {
        const ushort CRC16_CCITT_INIT = 0xFFFF;
        const ushort CRC16_CCITT_MAGIC = 0xF0B8;


        /// <summary>
        /// Sixteen-entry table indexed by a 4-bit value; CRC_CCIT looks it up twice for every data
        /// byte.
        /// </summary>
        static public ushort[] crc16_ccitt_table_1_4 =
            {
0x0000, 0x1081, 0x2102, 0x3183,
0x4204, 0x5285, 0x6306, 0x7387,
0x8408, 0x9489, 0xA50A, 0xB58B,
0xC60C, 0xD68D, 0xE70E, 0xF78F
};


        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, so this reports the process, not the
        /// operating system.
        /// </summary>
        public static bool IsRunningOn64Bit => (IntPtr.Size == 8);

        /// <summary>
        /// Computes a bitwise CRC over size bytes from start. The register starts at 0xFFFF (both
        /// bytes 0xFF), each data byte is XORed into its low byte, eight one-bit right shifts
        /// follow, and no final XOR is applied. start + size must stay within Data.
        /// </summary>
        public static ushort CRC16(byte[] Data, int start, int size, bool diandao)
        {
            ushort temp;
            byte Rbuf = 0XFF;
            byte Gbuf = 0XFF;
            byte outtr;
            byte outtrR;
            byte Wbuf = 0X01;
            byte Xbuf = 0XA0;
            int i;
            // From here size is the exclusive end index.
            size = size + start;
            for (i = start; i < size; i++)
            {
                Rbuf = (byte)(Rbuf ^ Data[i]);
                for (int j = 0; j <= 7; j++)
                {
                    // Gbuf and Rbuf form one 16-bit register, Gbuf high and Rbuf low. These steps
                    // shift it right by one bit, carrying Gbuf's low bit into Rbuf's top bit. When
                    // the bit dropped from Rbuf was 1, the register is XORed with 0xA001: 0xA0
                    // into Gbuf and 0x01 into Rbuf.
                    outtr = Gbuf;
                    outtrR = Rbuf;
                    Gbuf = (byte)(Gbuf / 2);
                    Rbuf = (byte)(Rbuf / 2);
                    if ((outtr & 0x01) == 1)
                    {
                        Rbuf = (byte)(Rbuf | 0x80);
                    }
                    if ((outtrR & 0x01) == 1)
                    {
                        Gbuf = (byte)(Gbuf ^ Xbuf);
                        Rbuf = (byte)(Rbuf ^ Wbuf);
                    }
                }
            }
            // diandao picks the byte order of the result. False returns the register as it stands,
            // Gbuf high and Rbuf low; true swaps the two bytes, so a register of 0x1234 comes back
            // as 0x3412.
            if (diandao)
            {
                temp = Rbuf;
                temp <<= 8;
                temp |= Gbuf;
            }
            else
            {
                temp = Gbuf;
                temp <<= 8;
                temp |= Rbuf;
            }
            return temp;
        }

        /// <summary>
        /// The last two of the size bytes from start are taken as the stored CRC, low byte first,
        /// and compared against the CRC of the bytes before them. size must be at least 2.
        /// </summary>
        public static bool CRC16校验(byte[] Data, int start, int size, bool diandao)
        {
            byte L = 0, H = 0;
            // L and H are the low and high bytes of the returned value, so diandao decides which
            // register byte must be stored first. The two stored bytes are never part of the CRC
            // input.
            ulong T = CRC16(Data, start, size - 2, diandao);
            L = (byte)T;
            H = (byte)(T >> 8);
            if (diandao)
            {
                if (Data[start + size - 2] != L)
                {
                    return false;
                }
                if (Data[start + size - 1] != H)
                {
                    return false;
                }
            }
            else
            {
                if (Data[start + size - 2] != L)
                {
                    return false;
                }
                if (Data[start + size - 1] != H)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Packs a time into bit fields: second in bits 0-5, minute 6-11, hour 12-16, day 17-21,
        /// month 22-25, and the year modulo 100 from bit 26 up. A time of day of 01:02:03 adds 3 +
        /// 2*64 + 1*4096 = 4227. DateByte and Long2Date undo this layout; the century is not kept.
        /// </summary>
        public static long Data2Long(DateTime t)
        {
            long 年, 月, 日, 时, 分, 秒;
            年 = t.Year % 100;
            月 = t.Month;
            日 = t.Day;
            时 = t.Hour;
            分 = t.Minute;
            秒 = t.Second;
            return 秒 + ((分 + ((时 + ((日 + ((月 + (年 << 4)) << 5)) << 5)) << 6)) << 6);
        }

        /// <summary>
        /// Splits a value packed by Data2Long into bytes, lowest field first, using the packing
        /// widths 6,6,5,5,4: second, minute, hour, day, month, then the two-digit year in a[5].
        /// Byte 6 is never written and stays zero.
        /// </summary>
        public static byte[] DateByte(Int64 d)
        {
            int[] A = new int[5];
            A[0] = 6;
            A[1] = 6;
            A[2] = 5;
            A[3] = 5;
            A[4] = 4;
            byte[] a = new byte[7];
            for (int i = 0; i <= 4; i++)
            {
                int c;
                // Each pass takes the low A[i] bits as one field (the remainder by 2^A[i]) and
                // then removes them by dividing.
                c = (int)Math.Pow(2, A[i]);
                a[i] = (byte)(d % c);
                d = d / c;
            }

            a[5] = (byte)(d);
            return a;
        }

        /// <summary>
        /// Unpacks the Data2Long layout the same way DateByte does, then rebuilds the date by
        /// parsing text, adding 2000 to the two-digit year.
        /// </summary>
        public static DateTime Long2Date(Int64 d)
        {
            int[] A = new int[5];
            A[0] = 6;
            A[1] = 6;
            A[2] = 5;
            A[3] = 5;
            A[4] = 4;
            byte[] a = new byte[7];

            for (int i = 0; i <= 4; i++)
            {
                int c = (int)Math.Pow(2, A[i]);
                a[i] = (byte)(d % c);
                d = d / c;
            }
            a[5] = (byte)(d);

            // The text has the form year-month-day hour:minute:second with no zero padding, and
            // DateTime.TryParse reads it in the current culture.
            string s = (2000 + a[5]).ToString() + "-" + a[4].ToString() + "-" + a[3].ToString() + " " + a[2].ToString() + ":" + a[1].ToString() + ":" + a[0].ToString();
            try
            {
                // Field values that don't form a real date make the parse fail and return the
                // fixed fallback below. For example, a value of 0 unpacks to month 0 and day 0.
                if (!DateTime.TryParse(s, out var res))
                {
                    return DateTime.Parse("2000-01-01 00:00:00");
                }
                return res;
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Writes the table as tab-separated text in Encoding.Default: first a line of column
        /// captions, then one line per row. Every field, including the last, is followed by a tab,
        /// and CRLF ends each line. FileMode.Create replaces an existing file; if the file can't be
        /// opened, the method returns false and writes nothing.
        /// </summary>
        public static bool Datatable2File(DataTable dt, string fpName, ref string msg)
        {

            FileStream FileId;
            try
            {
                FileId = File.Open(fpName, FileMode.Create);
            }
            catch (Exception)
            {
                return false;
            }
            string tempstr = "";
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                tempstr = tempstr + dt.Columns[i].Caption + Constants.vbTab;
            }
            tempstr = tempstr + Constants.vbCrLf;
            byte[] by;
            by = System.Text.Encoding.Default.GetBytes(tempstr);
            FileId.Write(by, 0, by.Length);
            for (int i = 0; (i <= dt.Rows.Count - 1); i++)
            {
                tempstr = "";
                for (int j = 0; (j <= dt.Columns.Count - 1); j++)
                {
                    if (!((dt.Rows[i][j] == null)))
                    {
                        tempstr = tempstr + dt.Rows[i][j].ToString();
                    }
                    tempstr = tempstr + Constants.vbTab;
                }
                tempstr = tempstr + Constants.vbCrLf;
                by = System.Text.Encoding.Default.GetBytes(tempstr);
                FileId.Write(by, 0, by.Length);
            }
            FileId.Close();
            return true;
        }

        /// <summary>
        /// Joins byte pairs into 16-bit words, low byte first. An odd-length input yields one extra
        /// word holding only the last byte, so {0x34, 0x12, 0x56} gives {0x1234, 0x0056}.
        /// </summary>
        public static UInt16[] BYTE2INT(byte[] by)
        {
            UInt16[] ret;
            if (by.Length % 2 == 1)
            {
                ret = new UInt16[by.Length / 2 + 1];
            }
            else
            {
                ret = new UInt16[by.Length / 2];
            }
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = by[i * 2];
                if ((i * 2 + 1 >= by.Length))
                    break;
                ushort te = by[i * 2 + 1];
                te <<= 8;
                ret[i] += te;
            }
            return ret;
        }
        /// <summary>
        /// Reverse of BYTE2INT: each word becomes two bytes, low byte first, so the output is
        /// always twice as long as the input.
        /// </summary>
        public static byte[] INT2BYTE(UInt16[] intarr)
        {
            int i = 0;
            byte[] ret = new byte[intarr.Length * 2];

            for (i = 0; i < intarr.Length; i++)
            {
                ret[i * 2] = (byte)(intarr[i] % (256));
                ret[i * 2 + 1] = (byte)(intarr[i] / 256);
            }
            return ret;
        }

        /// 字符串转16进制字节数组
        public static bool StrToHex(string str, int start, int size, out byte[] ret, out string msg)
        {
            // Spaces are removed before start is applied, so start counts characters of the
            // compacted string, and a start past its end throws outside the try block. Each
            // following pair of hex characters becomes one byte, and an odd last character is
            // dropped. Example: "0A 1b" with start 0 gives {0x0A, 0x1B}.
            msg = "";
            str = str.Replace(" ", "");
            int count = 0;
            str = str.Substring(start);
            ret = new byte[str.Length / 2];
            byte[] Data = System.Text.Encoding.Default.GetBytes(str);
            byte[] hex = new byte[2];

            for (int i = 0; i < Data.Length / 2; i++)
            {
                try
                {
                    hex[0] = Data[i * 2];
                    hex[1] = Data[i * 2 + 1];
                    ret[count++] = Convert.ToByte(System.Text.Encoding.Default.GetString(hex), 16);
                }
                catch (Exception ex)
                {
                    // A pair that isn't hex stops the conversion: its error text goes to msg, and
                    // ret keeps the bytes converted so far with zeros after them.
                    msg += ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A size of -1 means the rest of the array from start.
        /// </summary>
        public static string Hex2Str(byte[] by, int start, int size, bool speace)
        {
            // Each byte becomes two upper-case hex digits. With speace set, a space follows every
            // byte including the last, so {0x0A, 0xFF} gives "0A FF ".
            StringBuilder Ret = new StringBuilder();
            if (size == -1)
            {
                size = by.Length - start;
            }

            for (int i = 0; i < size; i++)
            {
                Ret.Append(by[i + start].ToString("X2"));
                if (speace)
                {
                    Ret.Append(" ");
                }
            }
            return Ret.ToString();
        }

        public static void DebugTXT(string msg, string val)
        {
            try
            {
                FileStream fs = File.Open(Environment.GetEnvironmentVariable("TEMP") + "\\debug.txt", FileMode.Append, FileAccess.Write);
                // The line is written once, on the first of up to five tries that finds the file
                // writable. Any exception, such as TEMP being unset or the file being locked, is
                // swallowed.
                for (int i = 0; i < 5; i++)
                {
                    if (fs.CanWrite)
                    {
                        // Each line holds the local time in the "u" pattern, then msg and val,
                        // separated by tabs and ended by CRLF, written in UTF-8.
                        byte[] by = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString("u") + "\t" + msg + "\t" + val + "\r\n");
                        fs.Write(by, 0, by.Length);
                        break;
                    }
                }
                fs.Close();
            }
            catch (Exception)
            { }
        }

        public static string L(string msg)
        {
            return msg;
        }
        public static string[] str_lastmsg = new string[30];
        public static int index_lastmsg = 0;
        public static string event_savemessage = "";

        ///
        /// 提取字符串中的数字（只允许小数点）
        ///
        public static double GetStringNum(string str)
        {
            byte[] b;
            double Ret = 0;
            string tmp = "";
            // ASCII encoding gives one byte per character, so b[i] lines up with str[i]. Each
            // digit, '-' or '.' is kept in order, and every other character is dropped.
            b = System.Text.Encoding.ASCII.GetBytes(str);
            for (int i = 0; i < b.Length; i++)
            {
                string temp = str.Substring(i, 1);
                if (((b[i] >= 0x30) && (b[i] <= 0x39)) || (b[i] == 0x2D) || (b[i] == 0x2E))
                {
                    tmp = tmp + temp;
                }
            }
            // An input with none of those characters returns 0. Kept characters that don't form a
            // number, such as "1-2" or "1.2.3", make double.Parse throw. Example: "U=-1.5V" keeps
            // "-1.5" and returns -1.5.
            if (tmp.Length > 0)
            {
                Ret = double.Parse(tmp);
            }
            return Ret;
        }

        /// <summary>
        /// Turns text into a byte stream. Plain text is encoded with Encoding.Default, or as UTF-16
        /// little-endian when isunicode is set. Each [..] field becomes a 4-byte code, preceded by
        /// one 0x00 byte in Unicode mode. The stream ends with 0xFF 0xFF and must fit the 1024-byte
        /// work buffer; ret is replaced only when the method returns true.
        /// </summary>
        public static bool Str_fanyi(string text, ref byte[] ret, bool isunicode, out string msg)
        {
            byte[] outarr = new byte[1024];
            int kuochao_start, kuochao_end;
            int outi = 0;
            byte[] ctr_char = new byte[4];
            while (text.Length > 0)
            {
                kuochao_start = text.IndexOf('[');
                kuochao_end = text.IndexOf(']');
                // A '[' with no ']' also fails here, because IndexOf then returns -1 for the end.
                // A ']' with no '[' is not an error: the whole text, bracket included, is encoded
                // as plain text below.
                if (kuochao_start > kuochao_end)
                {
                    msg = "字符串[]不配对";
                    return false;
                }
                if (kuochao_start != -1)
                {
                    string str2 = text.Substring(kuochao_start + 1, kuochao_end - kuochao_start - 1);
                    ///格式化显示数字
                    ctr_char[1] = 67;
                    int num;
                    // With a comma, the part after it is the value and the part before it is a
                    // format pattern; without one, the whole field is the value and byte 1 stays
                    // 67. Bytes 2 and 3 hold the value high byte first, keeping only its low 16
                    // bits. Byte 0 is never written and stays 0.
                    if ((str2.IndexOf(',') != -1))
                    {
                        byte ctr_char1 = 0;
                        bool isFU = false;
                        string[] tempstrarr = str2.Split(',');
                        num = (int)(GetStringNum(tempstrarr[1]));
                        ctr_char[2] = (byte)(num / 256);
                        ctr_char[3] = (byte)(num % 256);

                        //处理小数位
                        if (tempstrarr[0].Substring(0, 1) == "-")
                        {
                            isFU = true;
                            tempstrarr[0] = tempstrarr[0].Substring(1, tempstrarr[0].Length - 1);
                        }
                        // Without a '.' in the part before the comma there are no decimals.
                        string[] num_str = tempstrarr[0].Split('.');
                        // The format byte holds the count of integer digits in bits 4-7, the count
                        // of decimals from bit 1 up, and the sign in bit 0. Example:
                        // "[-12.34,500]" gives 0x20 | 0x04 | 0x01 = 0x25 with value bytes 0x01
                        // 0xF4, so the field is written as 00 25 01 F4.
                        ctr_char1 = (byte)(ctr_char1 | (num_str[0].Length << 4));
                        ctr_char1 = (byte)(ctr_char1 | ((num_str.Length > 1 ? num_str[1].Length : 0) << 1));
                        if (isFU)
                        {
                            ctr_char1 = (byte)(ctr_char1 | (0x01));
                        }
                        ctr_char[1] = ctr_char1;
                    }
                    else
                    {
                        num = (int)(GetStringNum(str2));
                        ctr_char[2] = (byte)(num / 256);
                        ctr_char[3] = (byte)(num % 256);
                    }
                }

                // The text before the '[' is encoded first; whatever follows the ']' is kept for
                // the next pass of the loop.
                if (kuochao_start > 0)
                {
                    if (!isunicode)
                    {
                        outi += System.Text.Encoding.Default.GetBytes(text, 0, kuochao_start, outarr, outi);
                    }
                    else
                    {
                        outi += System.Text.Encoding.Unicode.GetBytes(text, 0, kuochao_start, outarr, outi);
                    }
                    if (text.Length <= kuochao_end + 1)
                    {
                        text = "";
                    }
                    else
                    {
                        text = text.Substring(kuochao_end + 1, text.Length - kuochao_end - 1);
                    }
                    if (isunicode)
                    {
                        outarr[outi++] = 0x00;
                    }
                    outarr[outi++] = ctr_char[0];
                    outarr[outi++] = ctr_char[1];
                    outarr[outi++] = ctr_char[2];
                    outarr[outi++] = ctr_char[3];
                    continue;
                }
                // A field at the very start has no text before it, so only its code is written.
                if (kuochao_start == 0)
                {
                    if (text.Length <= kuochao_end + 1)
                    {
                        text = "";
                    }
                    else
                    {
                        text = text.Substring(kuochao_end + 1, text.Length - kuochao_end - 1);
                    }
                    if (isunicode)
                        outarr[outi++] = 0;
                    outarr[outi++] = ctr_char[0];
                    outarr[outi++] = ctr_char[1];
                    outarr[outi++] = ctr_char[2];
                    outarr[outi++] = ctr_char[3];
                    continue;
                }

                //未找到'['
                if (!isunicode)
                {
                    // No '[' remains, so the rest of the text is encoded and the loop ends.
                    outi += System.Text.Encoding.Default.GetBytes(text, 0, text.Length, outarr, outi);
                }
                else
                {
                    outi += System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, outarr, outi);
                }
                text = "";
            }
            // Two 0xFF bytes end every stream, and ret is then sized to exactly the bytes written.
            outarr[outi++] = 0xFF;
            outarr[outi++] = 0xFF;
            ret = new byte[outi];
            for (int i = 0; i < outi; i++)
            {
                ret[i] = outarr[i];
            }
            msg = "";
            return true;
        }


        /// <summary>
        /// Computes an 8-bit CRC over size bytes from start, shifting left with 0xE5 as the
        /// polynomial, the register starting at 0 and no final XOR. Bits shifted above bit 7 pile
        /// up in the int but never flow back into the low byte, so the final cast gives the same
        /// result as masking after every step.
        /// </summary>
        public static byte CRC_E5(byte[] data, int start, int size)
        {
            int Result = 0;
            for (int i = 0; i < size; i++)
            {
                Result ^= data[start + i];

                for (int j = 0; j < 8; j++)
                {
                    if ((Result & 0x80) == 0x80)
                        Result = (Result << 1) ^ 0xE5;
                    else
                        Result = Result << 1;
                }
            }
            return (byte)Result;
        }

        /// <summary>
        /// Table-driven CRC over the first len bytes of ptr (there is no offset), starting from
        /// reg_init. Each byte is folded in as two 4-bit steps, low nibble first. Each step shifts
        /// the register right by four and XORs in the table entry chosen by the low four bits of
        /// register XOR nibble. No final XOR is applied.
        /// </summary>
        public static ushort CRC_CCIT(ushort reg_init, byte[] ptr, int len)
        {
            ushort crc;
            byte da;
            crc = reg_init;
            for (int i = 0; i < len; i++)
            {
                da = ptr[i];
                crc = (ushort)((crc / 16) ^ crc16_ccitt_table_1_4[(crc ^ da) & 0x000F]);
                crc = (ushort)((crc / 16) ^ crc16_ccitt_table_1_4[(crc ^ (da / 16)) & 0x000F]);
            }
            return crc;
        }

        ///
        /// 获取异常文本信息
        /// 异常对象
        /// 自定义附加信息
        /// 根据传入的实参返回完整异常文本信息
        ///
        public static string GetExceptionMsg(Exception ex, string backStr)
        {
            // Builds a framed text block stamped with the current time. With an exception it shows
            // the type, message and stack trace and leaves backStr out; backStr appears only when
            // ex is null.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("****************************异常文本****************************");
            sb.AppendLine("【出现时间】：" + DateTime.Now.ToString());
            if (ex != null)
            {
                sb.AppendLine("【异常类型】：" + ex.GetType().Name);
                sb.AppendLine("【异常信息】：" + ex.Message);
                sb.AppendLine("【堆栈调用】：" + ex.StackTrace);
            }
            else
            {
                sb.AppendLine("【未处理异常】：" + backStr);
            }
            sb.AppendLine("***************************************************************");

            return sb.ToString();
        }
        ///
        /// 获取本机ID
        ///
        public static string GetNetworkAdpaterID()
        {
            // Returns the Id of the first interface whose Name equals this exact string, or an
            // empty string if none does.
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.Name == "网站连接")
                {
                    return n.Id;
                }
            }
            return "";
        }
        /// <summary>
        /// Chooses the loader by substring, not extension: a path containing ".txt" anywhere goes
        /// to LoadTxTFile, checked before ".hex". Any other path returns false, with msg set and
        /// ret a 261888-byte zero-filled buffer.
        /// </summary>
        public static bool LoadMSP430File(string path, out byte[] ret, out string msg)
        {
            if (path.Contains(".txt"))
            {
                return LoadTxTFile(path, out ret, out msg);
            }
            if (path.Contains(".hex"))
            {
                return LoadHEXFile(path, out ret, out msg);
            }
            ret = new byte[261888];
            msg = "文件不存在";
            return false;
        }
        /// <summary>
        /// Reads a text image of '@' address lines, each followed by hex data, into a 261888-byte
        /// buffer filled with 0xFF, where address 0x8000 maps to offset 0. Only the text before the
        /// first 'q' is read. Segments shorter than four characters, such as the empty one before
        /// the first '@', are skipped.
        /// </summary>
        public static bool LoadTxTFile(string path, out byte[] ret, out string msg)
        {
            ret = new byte[261888];
            if (!File.Exists(path))
            {
                msg = "文件不存在！";
                return false;
            }
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = 0xFF;
            }
            string[] datas;
            // Line ends of any kind (CR LF, LF or CR) become one CR, which ends each address line.
            string[] strarr = File.ReadAllText(path).Replace(" ", "").Replace("\r", "").Replace("\n", "\r").Split('q');
            datas = strarr[0].Split('@');
            for (int i = 0; i < datas.Length; i++)
            {
                if (datas[i].Length < 4)
                {
                    continue;
                }
                // The address is the text up to the first line end. The data is everything after
                // it with line ends removed, so the data starts at an offset equal to the
                // address's length.
                string adderssstr = datas[i].Substring(0, datas[i].IndexOf('\r'));
                datas[i] = datas[i].Replace("\r", "");
                if (!StrToHex(datas[i], adderssstr.Length, datas[i].Length - adderssstr.Length, out byte[] bytedata, out msg))
                {
                    return false;
                }
                // The address is padded to six hex digits and read as three big-endian bytes.
                // Example: "@8000" becomes "008000", which is 0x8000 and offset 0; "@10000"
                // becomes "010000", which is offset 0x8000.
                if (adderssstr.Length % 2 == 1)
                {
                    adderssstr = "0" + adderssstr;
                }
                if (adderssstr.Length == 4)
                {
                    adderssstr = "00" + adderssstr;
                }
                if (!StrToHex(adderssstr, 0, adderssstr.Length, out byte[] address, out msg))
                {
                    return false;
                }
                ulong start;
                start = address[0];
                start <<= 8;
                start |= address[1];
                start <<= 8;
                start |= address[2];
                // The image starts at 0x8000; a segment below it, such as information memory, is
                // not part of it.
                if (start < 0x8000) continue;

                for (ulong j = 0; j < (ulong)bytedata.Length; j++)
                {
                    ret[start - 0x8000 + j] = bytedata[j];
                }
            }
            msg = "";
            return true;
        }

        /// <summary>
        /// Splits the file on ':' and takes the data field of each record. stringToByteArray drops
        /// the 4 header bytes (count, address, type) and the trailing checksum. A data record (type
        /// 0) lands at BaseAddress plus its own address, counted from 0x8000 as in LoadTxTFile;
        /// extended segment (2) and linear (4) address records set BaseAddress, and data below
        /// 0x8000 is not part of the image.
        /// </summary>
        public static bool LoadHEXFile(string path, out byte[] ret, out string msg)
        {
            ret = new byte[261888];
            if (!File.Exists(path))
            {
                msg = "文件不存在！";
                return false;
            }
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = 0xFF;
            }
            string[] datas;
            datas = File.ReadAllText(path).Split(':');
            int StartAddress = 0;
            int BaseAddress = 0;
            int Type = 0;
            for (int i = 0; i < datas.Length; i++)
            {
                if (datas[i].Length < 4)
                {
                    continue;
                }
                // A record's text runs to its first line break, or to the end of the text for the
                // last record.
                int tmpidx = datas[i].IndexOfAny(new[] { '\r', '\n' });
                if (tmpidx == -1)
                {
                    tmpidx = datas[i].Length;
                }
                string adderssstr = datas[i].Substring(0, tmpidx);
                datas[i] = datas[i].Replace("\r", "").Replace("\n", "").Replace(" ", "");
                // addr_and_data holds only the record's data field. That data is also appended, as
                // hex, to the log that AddLgoToTXT writes.
                byte[] addr_and_data = stringToByteArray(adderssstr);
                string str = byteArrayToString(addr_and_data);
                AddLgoToTXT(string.Format("日期:{0} 数据 {1} 长度{2}", System.DateTime.Now, str, (str.Length / 2)), "日志");

                // Type comes from characters 6-7 of the record text and the 16-bit address from
                // characters 2-5. The address is shifted down by 0x8000 straight away.
                Type = Convert.ToInt32(adderssstr.Substring(6, 2), 16);
                StartAddress = Convert.ToInt32(adderssstr.Substring(2, 4), 16) - 0x8000;
                if (Type != 0)
                {
                    if (Type == 2 || Type == 4)
                    {
                        // Type 2 shifts its two data bytes left by 4 and type 4 by 16, and the
                        // base holds until the next such record. Example: a type 4 record with
                        // data 00 01 sets 0x10000, so a later data record at address 0x0000 lands
                        // at offset 0x10000 - 0x8000 = 0x8000. Other non-zero types, such as end
                        // of file, are ignored.
                        BaseAddress = (addr_and_data[0] * 256 + addr_and_data[1]) << (Type == 2 ? 4 : 16);
                    }
                }
                else
                {
                    // Only the position of the record's first byte is checked against the start of
                    // the image.
                    if (StartAddress + BaseAddress < 0) continue;
                    for (ulong j = 0; j < (ulong)addr_and_data.Length; j++)
                    {
                        ret[StartAddress + BaseAddress] = addr_and_data[j];
                        StartAddress++;
                    }

                }
            }
            msg = "";
            return true;
        }

        /// <summary>
        /// Parses the record's hex text into bytes, then returns them without the first 4 (count,
        /// address, type) and the last one (checksum). Example: a record of 21 bytes yields 16 data
        /// bytes. A record of fewer than 5 bytes makes the array size negative and throws.
        /// </summary>
        private static byte[] stringToByteArray(String address)
        {
            byte[] addressByteArray = new byte[address.Length % 2 + address.Length / 2];
            for (int i = 0; i < addressByteArray.Length; i++)
            {
                addressByteArray[i] = Convert.ToByte(address.Substring(i * 2, 2), 16);
            }

            byte[] ret = new byte[addressByteArray.Length - 5];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = addressByteArray[i + 4];
            }
            return ret;
        }
        /// <summary>
        /// Concatenates two upper-case hex digits for each byte, with no separators.
        /// </summary>
        private static string byteArrayToString(byte[] Bytes)
        {
            StringBuilder Result = new StringBuilder();
            for (int i = 0; i < Bytes.Length; i++)
            {
                Result.Append(Bytes[i].ToString("X2"));
            }
            return Result.ToString();
        }
        /// <summary>
        /// Appends one line to a file named filename followed by "log.log", inside a log folder
        /// under the application base directory. The folder and the file are created first if they
        /// are missing, and StreamWriter writes the line in UTF-8.
        /// </summary>
        private static void AddLgoToTXT(string logstring, string filename)

        {
            string logpath = AppDomain.CurrentDomain.BaseDirectory + "\\log";//获取debug文件夹

            if (!Directory.Exists(logpath))

            {

                Directory.CreateDirectory(logpath);//如果日志文件夹不存在则创建

            }

            logpath = logpath + "\\" + filename + "log.log";//log文件名

            if (!File.Exists(logpath))//如果当前log文件不存在则创建

            {

                FileStream fs = File.Create(logpath);

                fs.Close();

                fs.Dispose();

            }

            StreamWriter sw = new StreamWriter(logpath, true);

            sw.WriteLine(logstring);

            sw.Close();



        }

        /// <summary>
        /// Reads and stores values through the Visual Basic Interaction settings, by section and
        /// key. This overload climbs from the control's parent to the top of the parent chain, then
        /// uses that top control's Name as the section and the control's own Name as the key. The
        /// control must therefore have a parent.
        /// </summary>
        public static string GetSetting(Control control, string def)
        {
            Control temp = control.Parent;
            while (temp.Parent != null)
            {
                temp = temp.Parent;
            }
            return Interaction.GetSetting(Appname, temp.Name, control.Name, def);
        }
        public static string GetSetting(string Node, string Key, string def)
        {
            return Interaction.GetSetting(Appname, Node, Key, def);
        }
        /// <summary>
        /// Writes to the same section and key that GetSetting(Control, def) reads.
        /// </summary>
        public static void SaveSetting(Control control, string val)
        {
            Control temp = control.Parent;
            while (temp.Parent != null)
            {
                temp = temp.Parent;
            }
            Interaction.SaveSetting(Appname, temp.Name, control.Name, val);
        }
        public static void SaveSetting(string Node, string Key, string val)
        {
            Interaction.SaveSetting(Appname, Node, Key, val);
        }

        /// <summary>
        /// Application name passed to every Interaction settings call in this class.
        /// </summary>
        public static string Appname;
    }
}
