/*
 * Talks to a data-logging station over a serial port, a raw Socket or a TcpClient, using Modbus
 * RTU-style request frames that each carry a CRC. Version-specific operations choose register
 * addresses by m_ver: the station name, the channel list, live readings, the clock, history
 * records, phone and SMS slots, and correction tables. They all pass through the frame builders
 * (Read2V, Write1V, Write2V, ReadFile and others), which call SendData. SendData holds the
 * LOCKPORT semaphore, makes up to five attempts and leaves the reply in the shared m_Rx buffer,
 * which the builder then parses. A port must be set in m_port first, for example by OpenCom. Init
 * or ReadName must fill m_tongdao before ReadReal, GetHistory or the count and correction calls,
 * because those index it by channel.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Torromex.Models
{
    public class Device
    {
        /// <summary>
        /// Pairs the transport object with a semaphore so that only one request frame is in flight
        /// on it at a time. Every successful WaitPort must be matched by one Release.
        /// </summary>
        public class LOCKPORT
        {
            public Semaphore sem;
            public object port;
            public LOCKPORT(object p)
            {
                // The initial count of 1 lets a single holder in. The maximum of 30 only sets how
                // far Release may raise the count before Semaphore throws.
                sem = new Semaphore(1, 30);
                port = p;
            }
            /// <summary>
            /// Waits up to 2 seconds for the lock. On timeout it returns null and the lock is not
            /// held, so the caller must not call Release.
            /// </summary>
            public object WaitPort()
            {
                if (sem.WaitOne(2000) == false)
                {
                    return null;
                }
                return port;
            }
            /// <summary>
            /// Hands the lock to the next waiter. It is called once per successful WaitPort, in
            /// SendData before it returns.
            /// </summary>
            public void Release()
            {
                sem.Release();
            }


            public int m_tcpmode= 0;

        }
        public class SendEventArgs : EventArgs
        {
            public byte[] arr;
            public int stopbit;
            public byte[] buff;
            public string msg;
            public bool val;
        }
        /// <summary>
        /// A channel's mode. ReadReal checks the first channel for MODE_MODBUS to choose
        /// per-channel addressed reads.
        /// </summary>
        public enum MODE
        {
            MODE_AI = 0,
            MODE_V = 1,
            MODE_MODBUS = 2,
            MODE_DO = 3,
            MODE_DI = 4,
        };
        /// <summary>
        /// Chooses the register map in every version switch below. Values other than VER3 and VER4
        /// hit each switch's default branch with an error message.
        /// </summary>
        public enum PVER
        {
            VER3 = 0,
            VER4 = 1
        };

        /// <summary>
        /// The shared transport plus its lock. It is null until OpenCom or a caller sets it, and
        /// CloseDevice sets it back to null.
        /// </summary>
        public LOCKPORT m_port;

        /// <summary>
        /// Passed unchanged to every CRC computation and CRC check in this class, so frames built
        /// and frames verified use the same setting.
        /// </summary>
        public bool m_CRC颠倒;
        /// <summary>
        /// Per-channel settings and the latest reading. The array index is the channel's position
        /// in the device's comma-separated channel list.
        /// </summary>
        public class PLANTTONG
        {
            public string name;
            /// <summary>
            /// The number of times F获取值 divides a raw register value by 10. The list builders reset
            /// it to 1, and ReadName's VER3 path clamps values above 10 to 1.
            /// </summary>
            public int xiaoshu;
            /// <summary>
            /// Register address read for this channel when ReadReal runs in MODE_MODBUS mode,
            /// together with zhan below as the station byte.
            /// </summary>
            public ushort address;
            public byte zhan;
            public string node;
            /// <summary>
            /// Holds the text that ReadReal formats for this channel: a number, a direction name
            /// from FX, "--" for the second word of a "#" pair, or the failure text.
            /// </summary>
            public string AD;
            public MODE mode;
            /// <summary>
            /// When true, F获取值 treats raw values above 32767 as negative 16-bit numbers.
            /// </summary>
            public bool isfuhao;
        };
        /// <summary>
        /// Rebuilt whole by SetPlant and ReadName. Its length sets the read sizes and the history
        /// record sizes, so it must be filled before those calls.
        /// </summary>
        public PLANTTONG[] m_tongdao;
        /// <summary>
        /// Init treats this placeholder text, or an empty name, as "no name yet" and then takes a
        /// default or reads the name from the device.
        /// </summary>
        public string m_pName = "未设置名称";

        /// <summary>
        /// When true, ReadReal writes 1 to register 106 on VER3 before reading live values.
        /// </summary>
        public bool isSendcaiji;
        /// <summary>
        /// Set from the device by ReadSN on VER4, and written back by WriteSN.
        /// </summary>
        public DateTime m_ID = DateTime.MinValue;
        public bool isUse;
        public string filename = "text.xls";

        public int m_power = 100;
        /// <summary>
        /// Receive buffer shared by every request. ComSend reads straight into it, and the TCP
        /// senders copy into it. The frame builders parse it right after SendData returns, before
        /// any further request overwrites it.
        /// </summary>
        public byte[] m_Rx = new byte[128];
        /// <summary>
        /// Largest number of registers or records put in one request by Read2V, Write2V and
        /// ReadFile. Longer transfers are split into chunks of this size.
        /// </summary>
        public int m_OneReadByte = 6;

        public bool isRx;
        public bool realOpen;
        /// <summary>
        /// Incremented once per TCP send attempt. Rxcnt is incremented once per accepted TCP reply.
        /// The serial path updates neither counter.
        /// </summary>
        public long Txcnt;
        public long Rxcnt;
        public int _delay;
        /// <summary>
        /// Selects the register layout used by every version-dependent method.
        /// </summary>
        public PVER m_ver;
        /// <summary>
        /// Station byte used as the first frame byte for device-level operations. 0 and 255 skip
        /// the reply station check in the frame builders.
        /// </summary>
        public byte m_zhan = 2;
        /// <summary>
        /// Filled by GetHistoryStartTime, with m_savestep as the raw step that comes from the same
        /// header.
        /// </summary>
        public DateTime m_startTime = DateTime.MinValue;
        public long m_savestep;

        private Log4 m_log = new Log4("plant");

        /// <summary>
        /// Reply timeout in milliseconds passed to SendData by every frame builder. OpenCom sets it
        /// to 300.
        /// </summary>
        public int m_delay
        {
            get { return _delay; }
            set { _delay = value; }
        }
        /// <summary>
        /// Switches FX between compass names (true) and plain numbers divided by 10 (false).
        /// </summary>
        public bool m_isfx = true;
        /// <summary>
        /// Channel names that ReadName's VER4 path indexes by each raw channel code. Code 0 ends
        /// the list there, so the first entry is never used as a name.
        /// </summary>
        private const string tongdao = "未知,空气温度,空气湿度,光照,风速,风向,土壤温度,土壤湿度,大气压力,总辐射,雨量,盐分,光合有效辐射,净辐射,反辐射,PH,露点,溶解氧,重量含水,未分配,CO2,叶面温度,硬度,水位";

        /// <summary>
        /// Builds one channel per given name with one decimal step. The other channel settings keep
        /// their defaults, and earlier channel settings are discarded.
        /// </summary>
        public void SetPlant(string PlantName, string[] tong)
        {
            m_pName = PlantName;
            m_tongdao = new PLANTTONG[tong.Length];
            for (int i = 0; i < tong.Length; i++)
            {
                m_tongdao[i] = new PLANTTONG();
                m_tongdao[i].name = tong[i];
                m_tongdao[i].xiaoshu = 1;
            }
        }
        /// <summary>
        /// Turns a raw wind-direction value into text through str, and always returns true with an
        /// empty msg.
        /// </summary>
        private bool FX(ulong num, ref string str, out string msg)
        {
            if (m_isfx == false)
            {
                str = (num / 10.0).ToString();
                msg = "";
                return true;
            }
            string[] fxname = new string[] { "北风", "东北偏北", "东北风", "东北偏东", "东风", "东南偏东", "东南风", "东南偏南", "南风", "西南偏南", "西南风", "西南偏西", "西风", "西北偏西", "西北风", "西北偏北", "北风" };
            // Each of the 16 sectors spans 225 raw units, and the % 16 wraps the result. For
            // example, 900 / 225 = 4 selects the fifth name, and 3600 / 225 = 16 wraps back to
            // index 0.
            ulong idx = num / 225 % 16;
            str = fxname[idx];
            msg = "";
            return true;
        }
        /// <summary>
        /// Renders bytes as uppercase two-digit hex with no separators. For example, {0x0A, 0xFF}
        /// becomes "0AFF".
        /// </summary>
        private string ByteTypeString(byte[] arr)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                sb.Append(arr[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends one request frame on the current port and leaves the reply in m_Rx. stopbit is the
        /// expected reply length in bytes, handed to the transport's length check. It holds the
        /// port lock for the whole exchange, makes up to 5 attempts, and returns true when the
        /// final m_Rxi is positive.
        /// </summary>
        public bool SendData(byte[] arr, int timeout, int stopbit, bool iscrc, out string msg)
        {
            msg = "";
            if (m_port == null)
            {
                msg = "m_port为null";
                return false;
            }
            // A null result means the lock stayed busy for the whole 2-second wait. Nothing is
            // sent, and no Release is owed.
            object port =m_port.WaitPort();//锁定端口
            if (port == null)
            {
                msg = "信号量等待中";
                return false;
            }
            for (int i = 0; i < 5; i++)
            {
                // Dispatch compares the full runtime type name, so a subclass of SerialPort,
                // Socket or TcpClient falls through to the default case.
                string typestr = port.GetType().ToString();
                switch (typestr)
                {
                    case "System.IO.Ports.SerialPort":
                        m_Rxi = ComSend(port as SerialPort, arr, timeout, stopbit, iscrc, out msg);
                        // A zero count means the exchange failed without a write error: no reply,
                        // a short reply, a bad CRC, or a station or function mismatch. The loop
                        // simply tries again.
                        if (m_Rxi == 0) continue;
                        // ComSend returns -1 only when the write itself throws. The port is then
                        // closed and reopened before the next attempt, and a failure to reopen is
                        // only logged.
                        if (m_Rxi == -1)
                        {
                            try
                            {
                                SerialPort port1 = port as SerialPort;
                                port1.Close();
                                port1.Open();
                                // The reopened port stays under the lock this call holds.
                                m_port.port = port1;
                            }
                            catch (Exception ex)
                            {
                                m_log.SaveMessage("尝试重新打开端口", ex.ToString());

                            }
                        }
                        break;
                    case "System.Net.Sockets.Socket":
                        m_Rxi = TcpSend(port as System.Net.Sockets.Socket, arr, stopbit, iscrc, timeout, out msg);
                        if (m_Rxi == 0) continue;
                        if (m_Rxi == -1)
                        {
                            try
                            {
                                String ip = null;
                                int point = 0;
                                System.Net.Sockets.Socket sk = port as System.Net.Sockets.Socket;
                                sk.Close();
                                sk.Connect(ip, point);
                                m_port = new LOCKPORT(sk);
                                //假如没连上就肯定导致个死循环，瞬间就能处理烂数次。结果就死在这了。

                            }
                            catch (Exception ex)
                            {
                                m_log.SaveMessage("plant", "尝试重新打开TCP", ex.ToString());

                            }
                        }
                        break;
                    case "System.Net.Sockets.TcpClient":
                        m_Rxi = TcpClientSend(port as System.Net.Sockets.TcpClient, arr, stopbit, iscrc, timeout, out msg);
                        // For a TcpClient, any positive byte count ends this attempt at once.
                        if (m_Rxi > 0) break;
                        if (m_Rxi <= 0)
                        {
                            try
                            {
                                
                                String ip = null;
                                int point = 0;
                                System.Net.Sockets.Socket sk = port as System.Net.Sockets.Socket;
                                if (sk == null)
                                {
                                    m_port.Release();
                                    return false;
                                }
                                sk.Close();
                                sk.Connect(ip, point);
                                m_port = new LOCKPORT(sk);
                                //假如没连上就肯定导致个死循环，瞬间就能处理烂数次。结果就死在这了。

                            }
                            catch (Exception ex)
                            {
                                m_log.SaveMessage("plant", "尝试重新打开TCP", ex.ToString());

                            }
                        }

                        break;
                    default:
                        msg = "这是哪？";
                        break;
                }
                // Any positive count ends the retries. After five failures, m_Rxi keeps the last
                // attempt's result, which decides the return value.
                if (m_Rxi > 0) break;
            }
            // The lock is released once here, after all attempts, so the whole retry sequence runs
            // without another request interleaving.
            m_port.Release();
            if (m_Rxi <= 0) return false;
            else return true;
        }
        /// <summary>
        /// Sends tx over a connected Socket and waits up to delay milliseconds for a reply. rxsize
        /// is the minimum reply length (0 or less means any), and crc turns on the CRC, station and
        /// function checks. Returns the number of bytes received, or 0 on any failure with the
        /// reason in msg.
        /// </summary>
        protected int TcpSend(Socket port, byte[] tx, int rxsize, bool crc, int delay, out string msg)
        {
            msg = "";
            int rxi;
            byte[] rx = new byte[100];
            Txcnt++;

            if (port == null)
            {
                msg = "TCP 变量已经被释放!";
                return 0;
            }
            if (port.Connected == false)
            {
                msg = "TCP连接已经被断开！"; ;
                return 0;//连接已经断开!
            }
            try
            {
                // Drains bytes left over from earlier exchanges, so that a late reply is not taken
                // as the answer to this request. The 1 ms receive timeout makes Receive throw once
                // the socket is empty, and the empty catch ends the drain.
                if (port.Available != 0)
                {
                    port.ReceiveTimeout = 1;
                    for (int n = 0; n < 1000; n++)
                    { if (port.Receive(rx) <= 0) break; }
                }
            }
            catch (Exception)
            {
            }
            DateTime dt;
            try
            {
                // A send error is caught below and turned into a 0 result, and SendData retries
                // after that.
                port.Send(tx);
                m_log.SaveMessage("debug.txt", "Send", Basic.Hex2Str(tx, 0, tx.Length, false));
                #region tcp接收数据，需循环接收,2019年8月23日!
                rxi = -1;
                port.ReceiveTimeout = delay;
                dt = DateTime.Now;
                DateTime dtend = dt.AddMilliseconds(delay);
                // Polls every 10 ms until data is available or the deadline passes, with at most
                // 1000 polls. For a delay of 300 ms, that is about 30 polls.
                for (int n = 0; n < 1000; n++)
                {
                    Thread.Sleep(10);
                    if (port.Available > 0)
                    {
                        // One Receive takes only what is buffered at that moment. A reply that
                        // arrives in parts is then judged by the length and CRC checks below.
                        rxi = port.Receive(rx, SocketFlags.None);
                        if (rxi > 0) break;
                        msg = "发现数据,但没接到!";
                        break;
                    }
                    TimeSpan ts = dtend.Subtract(DateTime.Now);
                    if (ts.TotalMilliseconds <= 0) break;
                }
                #endregion 
                
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + delay.ToString() + "\t" + "通讯超时";
                    return 0;
                }
                msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + ex.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                msg = ex.ToString();
                return 0;
            }
            if (rxi <= 0)
            {
                msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + "超时:" + delay.ToString() + "\t" + "无回复,但没有错误!";
                m_log.SaveMessage("debug.txt", "Recove", "无回复");
                return 0;
            }

            m_log.SaveMessage("debug.txt", "Recove", Basic.Hex2Str(rx, 0, rxi, false));

            // With an expected length, a shorter reply is rejected. For example, reading 6
            // registers expects 6 * 2 + 5 = 17 bytes, so a 12-byte reply fails here.
            if (rxsize > 0 && rxi < rxsize)
            {
                msg = "接收长度不够" + "\t" + "发送:" + Basic.Hex2Str(tx, 0, tx.Length, false) +
                     "\t" + "回复" + Basic.Hex2Str(rx, 0, rxi, false);
                m_log.SaveMessage("debug.txt", "Recove", msg);
                return 0;
            }
            // With no expected length, the CRC check below covers everything received.
            if (rxsize <= 0) rxsize = rxi;
            if (crc)
            {
                // The reply, including its own two CRC bytes, is accepted only when Basic.CRC16
                // over it returns 0.
                if (Basic.CRC16(rx, 0, rxsize, m_CRC颠倒) != 0)
                {
                    msg = "crc错" + "\t" + "发送:" + Basic.Hex2Str(tx, 0, tx.Length, false) +
                     "\t" + "回复" + Basic.Hex2Str(rx, 0, rxi, false);
                    m_log.SaveMessage("debug.txt", "Recove", msg);
                    return 0;
                }
                // The reply must come from the station addressed in tx[0]. Requests sent to
                // station 0 or 255 accept a reply from any station.
                if (rx[0] != tx[0] && tx[0] != 0 && tx[0] != 255)
                {
                    msg = "回复不是当前站号的.";
                    m_log.SaveMessage("debug.txt", "Recove", msg);
                    return 0;
                }
                // The function byte must echo the request's function byte. A reply carrying any
                // other function code fails here.
                if (rx[1] != tx[1])
                {
                    msg = "回复不是当前命令";
                    m_log.SaveMessage("debug.txt", "Recove", msg);
                    return 0;
                }
            }
            Rxcnt++;
            // rx is 100 bytes and m_Rx is 128, so this copy always fits.
            for (int n = 0; n < rxi; n++) m_Rx[n] = rx[n];
            return rxi;
        }

        /**********************************************************************/
        public int m_Rxi;
        /// <summary>
        /// Two-part "a/b" text of coordinates, set by ReadReal. VER3 takes it from a stored
        /// setting, and VER4 takes it from device registers.
        /// </summary>
        public string m_GPS;
        /// <summary>
        /// Client identifier put into the text command header when m_Tran is false.
        /// </summary>
        public string m_ClientID;
        /// <summary>
        /// TcpClient counterpart of TcpSend, with a receive buffer of 200 bytes. When m_Tran is
        /// false, the frame travels inside a text command, and the reply text is unwrapped into
        /// bytes before the same length, CRC, station and function checks run. Returns the reply
        /// length, or 0 with msg set.
        /// </summary>
        protected int TcpClientSend(System.Net.Sockets.TcpClient port, byte[] tx, int rxsize, bool crc, int delay, out string msg)
        {
            msg = "";
            int rxi;
            System.Net.Sockets.NetworkStream stream;
            try
            {
                stream = port.GetStream();
            }
            catch (Exception)
            {
                msg = "连接已断开!";
                return 0;
            }
            byte[] rx = new byte[200];
            Txcnt++;

            // The loop keeps reading until Read returns 0 or throws. The 1 ms receive timeout
            // makes it throw once nothing is left, and the empty catch absorbs that.
            if (port.Available != 0)//先把堆在总线端的数据先读掉!
            {
                try
                {
                    do
                    {
                        port.ReceiveTimeout = 1;
                        rxi = stream.Read(rx, 0, rx.Length);
                    }
                    while (rxi > 0);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                // Text mode sends "send <m_ClientID> <hex of tx>" in the default encoding, not the
                // raw frame.
                if (m_Tran == false)
                {
                    String str;
                    str = Basic.Hex2Str(tx, 0, tx.Length, false);
                    str = "send " + m_ClientID + " " + str;
                    byte[] list = System.Text.Encoding.Default.GetBytes(str);
                    stream.Write(list, 0, list.Length);
                    m_log.SaveMessage("debug.txt", "Send", str);
                }
                else
                {
                    // Raw mode writes the frame bytes unchanged.
                    stream.Write(tx, 0, tx.Length);
                    String str;
                    str= Basic.Hex2Str(tx, 0, tx.Length, false);
                    m_log.SaveMessage("debug.txt", "Send", str);
                }
                #region tcp接收数据，需循环接收,2019年8月23日!
                rxi = -1;
                port.ReceiveTimeout = delay;
                DateTime dt0 = DateTime.Now;
                DateTime dtend = dt0.AddMilliseconds(delay);
                // Polls every 10 ms until data is available or delay milliseconds have passed, as
                // in TcpSend but without a cap on the number of polls.
                do
                {
                    Thread.Sleep(10);
                    if (port.Available > 0)
                    {
                        rxi = stream.Read(rx, 0, rx.Length);
                        if (rxi > 0) break;
                        msg = "发现数据,但没接到!";
                        break;
                    }
                    double ms = dtend.Subtract(DateTime.Now).TotalMilliseconds;
                    if (ms <= 0) break;
                } while (true);
                #endregion 
                
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + delay.ToString() + "\t" + "通讯超时";
                    return 0;
                }
                msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + ex.ToString();
                return 0;
            }
            catch (Exception ex)
            {
                msg = ex.ToString();
                return 0;
            }
            if (rxi <= 0)
            {
                msg = Basic.Hex2Str(tx, 0, tx.Length, false) + "\t" + "超时:" + delay.ToString() + "\t" + "无回复,但没有错误!";
                m_log.SaveMessage("debug.txt", "Recove", msg);
                return 0;
            }    
            // In text mode the reply text decides the outcome. A reply that starts "rev\t" carries
            // the frame as hex. A reply that starts "err\t" carries an error message. Any other
            // reply goes on to the checks as raw bytes.
            if(m_Tran==false)
            {
                string str = System.Text.Encoding.Default.GetString(rx, 0, rxi);
                m_log.SaveMessage("debug.txt", "Recove", str);
                // The hex after the prefix is converted into a new rx array, so rxi becomes the
                // decoded frame length, not the text length.
                if (str.IndexOf("rev\t") == 0)
                {
                    str = str.Substring(4,str.Length-4);
                    if(Basic.StrToHex (str,0,str.Length,out rx,out msg)==false) return 0;
                    rxi = rx.Length;
                }
                else if (str.IndexOf("err\t") == 0)
                {
                    // The text after "err\t" becomes msg, and the attempt counts as a failure with
                    // no reply.
                    msg = str.Substring(4, str.Length - 4);
                    return 0;
                }
                else
                {
                    // The reply has neither prefix, so its bytes go on to the length and CRC
                    // checks unchanged.
                    msg = "";
                }
            }
            else
            {
                m_log.SaveMessage("debug.txt", "Recove", Basic.Hex2Str(rx, 0, rxi, true));
            }


            // The same minimum-length rule as in TcpSend, applied to the decoded frame in text
            // mode.
            if (rxsize > 0 && rxi < rxsize)
            {
                msg = "接收长度不够" + "\t" + "发送:" + Basic.Hex2Str(tx, 0, tx.Length, false) +
                    "\t" + "回复" + Basic.Hex2Str(rx, 0, rxi, false);

                return 0;
            }
            if (rxsize <= 0) rxsize = rxi;
            if (crc)
            {
                // A CRC over the frame that includes its own two CRC bytes must come to 0. An
                // empty expected length means the whole reply is checked.
                if (Basic.CRC16(rx, 0, rxsize, m_CRC颠倒) != 0)
                {
                    msg = "crc错" + "\t" + "发送:" + Basic.Hex2Str(tx, 0, tx.Length, false) +
                     "\t" + "回复" + Basic.Hex2Str(rx, 0, rxi, false);

                    return 0;
                }
                if (rx[0] != tx[0] && tx[0] != 0 && tx[0] != 255)
                {
                    msg = "回复不是当前站号的.";

                    return 0;
                }
                if (rx[1] != tx[1])
                {
                    msg = "回复不是当前命令";
                    return 0;
                }
            }
            Rxcnt++;
            // rx can hold 200 bytes but m_Rx only 128, so the copy is clamped. The returned
            // length can exceed what m_Rx holds.
            int copylen = Math.Min(rxi, m_Rx.Length);
            for (int n = 0; n < copylen; n++) m_Rx[n] = rx[n];
            return rxi;
        }

        /**********************************************************************/
        private int m_历史新版本 = 0;
        /// <summary>
        /// Chooses raw frame bytes (true) or the text-wrapped command form (false) in
        /// TcpClientSend.
        /// </summary>
        public bool m_Tran = false;//传统协议
        /// <summary>
        /// Opens a serial port from a "baud,parity,databits,stopbits" string, for example
        /// "9600,e,8,1", and stores it in m_port behind a new lock. An empty setting uses that same
        /// default string, and a string with any other field count is rejected before the port is
        /// created.
        /// </summary>
        public bool OpenCom(String setting, string name, out string msg)
        {
            // The previous port is closed first, so m_port never holds two transports.
            CloseDevice();//.先关闭设备
            if (setting.Length == 0) setting = "9600,e,8,1";
            SerialPort port;
            String[] config = setting.Split(",".ToCharArray());
            // Exactly four comma-separated fields are required. For example, "9600,n,8" fails here
            // with 3 fields.
            if (config.Length != 4)
            {
                msg = "设置参数错误";
                return false;
            }
            port = new SerialPort();
            try
            {
                port.BaudRate = Int32.Parse(config[0]);
                // Only N, n, E and e are matched. Any other letter leaves the new SerialPort's
                // parity as it was.
                switch (config[1])
                {
                    case "N": port.Parity = Parity.None; break;
                    case "n": port.Parity = Parity.None; break;
                    case "E": port.Parity = Parity.Even; break;
                    case "e": port.Parity = Parity.Even; break;
                }
                port.PortName = name;
                port.DtrEnable = true;
                port.DataBits = int.Parse(config[2]);
                port.StopBits = StopBits.One;
                // Every frame builder's reply timeout becomes 300 ms, and this happens before
                // Open, so it also holds when Open throws.
                m_delay = 300;
                port.Open();
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                Basic.DebugTXT("OpenOnComm", ex.Message);
                return false;
            }
            // The port is wrapped only after Open succeeds, so a failed open leaves m_port null,
            // as CloseDevice left it.
            m_port = new LOCKPORT(port);
            msg = "";
            return true;
        }
        /// <summary>
        /// Serial exchange. Clears unread input, writes the frame, then waits up to timeout
        /// milliseconds for stopbit bytes. Returns -1 when the write throws, 0 on no reply, a short
        /// reply or a failed check, the number of bytes read when iscrc is false, and otherwise
        /// stopbit.
        /// </summary>
        public int ComSend(SerialPort port, byte[] send, int timeout, int stopbit, bool iscrc, out string msg)
        {
            try
            {
                while (port.BytesToRead != 0) port.ReadByte();//清除串口中所有数据
                // A write that does not finish within 100 ms throws, and the catch below turns
                // that into -1. SendData treats -1 as a cue to reopen the port.
                port.WriteTimeout = 100;
                port.Write(send, 0, send.Length);
                m_log.SaveMessage("debug.txt", "Send", Basic.Hex2Str(send, 0, send.Length, false));
            }
            catch (Exception ex)
            {
                msg = ex.ToString();
                m_log.SaveMessage("plant", "写入错误", msg);
                return -1;
            }

            DateTime t = DateTime.Now;
            t = t.AddMilliseconds(timeout);
            int ret = 0;
            // Checks every 10 ms. It stops early once stopbit bytes are buffered; with a stopbit
            // of 0 it waits the whole timeout.
            do
            {
                Thread.Sleep(10);
                // For example, Write1V expects an 8-byte echo, so the wait ends as soon as 8 bytes
                // are buffered.
                if (port.BytesToRead >= stopbit && stopbit > 0) break;
                double t1 = DateTime.Now.Subtract(t).TotalMilliseconds;
                if (t1 >= 0) break;
            }
            while (true);
            // An empty buffer at the deadline means no reply. The function returns 0, and SendData
            // tries again.
            if (port.BytesToRead == 0)
            {
                msg = "无回复!";
                m_log.SaveMessage("debug.txt", "Recove", "无回复");
                return 0;
            }
            // A partial reply is rejected without being read. The next attempt's clearing step
            // then discards it.
            if (port.BytesToRead < stopbit)
            {
                msg = "回复长度不够!";
                m_log.SaveMessage("debug.txt", "Recove", msg);
                return 0;
            }
            // At most 128 bytes (the size of m_Rx) are taken. Anything beyond that stays in the
            // port until the next request clears it.
            ret = port.Read(m_Rx, 0, port.BytesToRead > m_Rx.Length ? m_Rx.Length : port.BytesToRead);
            // Without CRC checking, whatever arrived counts as success, and its length is
            // returned.
            if (!iscrc)
            {
                msg = "成功.";
                return ret;
            }
            m_log.SaveMessage("debug.txt", "Recove", Basic.Hex2Str(m_Rx, 0, ret, false));
            // Only the first stopbit bytes are CRC-checked, so trailing extra bytes do not affect
            // the result.
            if (Basic.CRC16校验(m_Rx, 0, stopbit, m_CRC颠倒))
            {
                {
                    if (m_Rx[0] != send[0] && send[0] != 0 && send[0] != 255)
                    {
                        msg = "回复不是当前站号的.";
                        m_log.SaveMessage("debug.txt", "Recove", msg);
                        return 0;
                    }
                    if (m_Rx[1] != send[1])
                    {
                        msg = "回复不是当前命令";
                        m_log.SaveMessage("debug.txt", "Recove", msg);
                        return 0;
                    }   
                }
                msg = "成功";
                m_log.SaveMessage("debug.txt", "Recove", "成功");
                // Returns the expected frame length, not the count read. A positive value is what
                // SendData treats as success.
                return stopbit;
            }
            msg = "CRC16不正确";
            m_log.SaveMessage("debug.txt", "Recove", msg);
            return 0;
        }

        /**************************************************************************************/
        public bool Init(string defname, string deftongdao, out string msg)
        {
            msg = "";
            // The station name is resolved only while it is empty or still the placeholder. A
            // non-empty defname wins, and only when defname is empty is the name read from the
            // device.
            if (m_pName.Length == 0 || m_pName == "未设置名称")
            {
                if (defname.Length != 0) m_pName = defname;
                else//m_pName 为空才读取SN
                {
                    if (ReadSN(out msg) == false)
                    {
                        msg += Basic.L("读取SN失败.\n");
                        return false;
                    }
                }
            }

            // The channel list is always rebuilt. A non-empty deftongdao is used as given; an
            // empty one makes ReadName read the list from the device.
            if (ReadName(deftongdao, out msg) == false)
            {
                return false;
            }


            return true;
        }
        /// <summary>
        /// Stores the comma-separated channel list on the device in the layout used by the current
        /// m_ver. For VER3 the result is that of the final write.
        /// </summary>
        public bool WriteTongDao(string name, out string msg)
        {
            msg = "";
            if (m_ver == PVER.VER3)
            {
                ushort[] buff;
                // Full-width commas become ASCII commas and spaces are removed, so the stored list
                // splits the same way ReadName splits it.
                name = name.Replace("，", ",");
                name = name.Replace(" ", "");
                // The appended space gives one extra trailing byte, which the next step turns into
                // a NUL terminator before the bytes are packed into words by BYTE2INT.
                name += " ";
                byte[] str;
                str = Encoding.Default.GetBytes(name);
                str[str.Length - 1] = 0;
                buff = Basic.BYTE2INT(str);
                // Register 8215 holds the number of words in the name block that starts at 8216.
                // ReadName reads 8215 first to learn how much to read.
                this.Write1V( m_zhan, 8215, (ushort)buff.Length, out msg);
                // Register 8196 holds the channel count, which is the comma count plus one. For
                // example, "T,H" stores 2.
                this.Write1V( m_zhan, 8196, (ushort)name.Split(',').Length, out msg);
                return this.Write2V(m_zhan, 8216, buff, buff.Length, out msg);
            }

            else if (m_ver == PVER.VER4)
            {
                // VER4 stores name.Length in register 4112 and writes name.Length words starting
                // at 4113. Words that the byte loop does not fill stay 0.
                long[] buff = new long[name.Length];
                this.Write1V( m_zhan, 4112, (ushort)name.Length, out msg);
                byte[] str;
                str = Encoding.Default.GetBytes(name);
                // Packs each byte pair with the first byte in the low half. For example, the bytes
                // "AB" become 'B' * 256 + 'A' = 0x4241.
                for (int i = 0; i < str.Length / 2; i++)
                {
                    if ((str.Length + 1) / 2 <= i) break;
                    buff[i] = str[i * 2 + 1];
                    buff[i] *= 256;
                    buff[i] += str[i * 2];
                }
                return this.Write2V( m_zhan, 4113, buff, name.Length, out msg);
            }
            else
            {
                msg += Basic.L("不支持的版本\n");
                return false;
            }

        }
        /// <summary>
        /// Fills m_tongdao from names. When names is empty, the list is first read from the device
        /// by version. VER3 returns straight from its own branch with per-channel sign and decimal
        /// settings. VER4 builds the name text, and the shared code at the end builds the channels.
        /// </summary>
        public bool ReadName(String names, out string msg)
        {
            msg = "";
            if (names.Length == 0)
            {
                switch (m_ver)
                {
                    case PVER.VER3:
                        UInt16[]  buff;
                        // Register 8215 holds the word count of the stored name block, as written
                        // by WriteTongDao.
                        if (this.Read2V( m_zhan, 8215, 1, out buff, out msg) == false) return false;
                        UInt16 num = buff[0];
                        // A count above 300 is rejected, which bounds the follow-up read. Such
                        // values come, for example, from an erased or uninitialised block.
                        if (buff[0] > 300) return false;
                        if (this.Read2V( m_zhan, 8216, num, out buff, out msg) == false) return false;
                        byte[] str = Basic.INT2BYTE(buff);
                        // The name bytes are decoded as gb2312 by GetEncoding. The NUL terminator
                        // and any byte 0xFF padding are then stripped before splitting on commas.
                        names = GetEncoding(str);
                        names = names.Replace("\0", "");
                        names = names.Replace(Encoding.Default.GetString(new byte[] { 0xff }), "");
                        String[] namestr;
                        namestr = names.Split(',');
                        m_tongdao = new PLANTTONG[namestr.Length];
                        // Each channel has 7 words starting at register 8448, so for 3 channels
                        // this reads 21 words. Channel i's words begin at i * 7, and only words 4
                        // and 5 are used.
                        if (this.Read2V(m_zhan, 8448, (ushort)(namestr.Length * 7), out buff, out msg) == false)
                        {
                            msg = "通道参数读取失败!";
                            return false;
                        }//写入小数位与MODE ，共7个byte
                        for (int i = 0; i < m_tongdao.Length; i++)
                        {
                            m_tongdao[i] = new PLANTTONG();
                            m_tongdao[i].name = namestr[i];
                            m_tongdao[i].xiaoshu = 1;
                            m_tongdao[i].isfuhao = false;
                            // Word 5 must be non-zero for word 4 to apply; otherwise the channel
                            // keeps 1 decimal step and stays unsigned.
                            if (buff[i * 7 + 5] != 0)
                            {

                                // In word 4, bit 15 marks the channel as signed. For example,
                                // 0x8002 gives a signed channel with 2 decimal steps.
                                if ((buff[i * 7 + 4] & 0x8000) != 0) m_tongdao[i].isfuhao = true;
                                m_tongdao[i].xiaoshu = buff[i * 7 + 4] & 0x7FFF;
                                // A step count above 10 is treated as invalid and falls back to 1.
                                if (m_tongdao[i].xiaoshu > 10) m_tongdao[i].xiaoshu = 1;
                            }
                        }
                        return true;
                    case PVER.VER4:
                        // VER4 keeps up to 32 channel codes from register 5120. Each code is an
                        // index into the tongdao name list.
                        if (this.Read2V( m_zhan, 5120, 32, out buff, out msg) == false) return false;
                        string[] taodaoname = tongdao.Split(',');
                        namestr = new String[32];
                        // The codes are read in order up to the first 0 or out-of-range code, so
                        // num is the number of leading valid channels.
                        for (num = 0; num < 32; num++)
                        {
                            if (buff[num] == 0)
                            {
                                buff[num] = 0;
                                break;
                            }
                            else if (buff[num] >= taodaoname.Length)//为未识别
                            {
                                buff[num] = 0;
                                break;
                            }
                            else namestr[num] = taodaoname[buff[num]];
                        }
                        // No valid leading code means the device has no channels set, so the call
                        // fails with guidance text.
                        if (num <= 0)
                        {
                            msg = "您的设备需要进行初始化,将通道设置一遍,具体操作,请详见说明书";
                            return false;
                        }
                        // Repeated codes get numbered suffixes. For codes [1,1,2,1], the names
                        // become 空气温度1, 空气温度2, 空气湿度, 空气温度3. 0xFFFF marks entries already renamed;
                        // it cannot clash with a real code, which is always below the list length.
                        for (int i = 0; i < num; i++)
                        {
                            if (buff[i] != 0xffff)
                            {
                                int index = 0;
                                for (int j = i + 1; j < num; j++)
                                {
                                    if (buff[j] == buff[i])
                                    {
                                        namestr[j] = namestr[j] + (index + 2).ToString();
                                        buff[j] = 0xffff;
                                        index++;
                                    }
                                }
                                // The first occurrence gets "1" only if a later duplicate was
                                // found, so unique names stay plain.
                                if (index != 0) namestr[i] += "1";
                            }
                        }
                        names = "";
                        // Joins the num names with commas, without a trailing comma. The shared
                        // code below then builds the channels from that text.
                        for (int j = 0; j < num - 1; j++) names = names + namestr[j] + ",";
                        names = names + namestr[num - 1];
                        if (names.Length == 0)
                        {
                            msg = "请设置通道";
                            return false;
                        }
                        break;
                    default:
                        msg += Basic.L("不支持的版本\n");
                        return false;
                }

            }
            // Shared ending: one channel per comma-separated name with 1 decimal step. Any
            // per-channel settings from before are discarded.
            String[] names2;
            names2 = names.Split(',');
            m_tongdao = new PLANTTONG[names2.Length];
            for (int i = 0; i < m_tongdao.Length; i++)
            {
                m_tongdao[i] = new PLANTTONG();
                m_tongdao[i].name = names2[i];
                m_tongdao[i].xiaoshu = 1;
            }
            return true;
        }
        /// <summary>
        /// Reads the station name into m_pName. On VER4 it also reads the stored ID into m_ID. When
        /// there is no name, VER3 returns true and leaves m_pName unchanged, while VER4 returns
        /// false.
        /// </summary>
        public bool ReadSN(out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    // VER3 keeps the name in 14 words starting at register 8197, which WriteSN
                    // writes.
                    if (this.Read2V( m_zhan, 8197,  14, out ushort[] buff, out msg) == false)
                    {
                        return false;
                    }
                    // A first word of 0xFFFF means the name area was never written.
                    if (buff[0] == 0xffff)
                    {
                        msg += Basic.L("设备没有名称\n");
                        return true;
                    }
                    byte[] str ;
                    str = Basic.INT2BYTE(buff);
                    m_pName = Encoding.Default.GetString(str);
                    // The VER3 name ends at the first NUL, or at the first space if that comes
                    // earlier. WriteSN stores the name followed by a NUL.
                    if (m_pName.IndexOf("\0", StringComparison.Ordinal) != -1)
                        m_pName = m_pName.Substring(0, m_pName.IndexOf("\0", StringComparison.Ordinal));
                    if (m_pName.IndexOf(" ") != -1)
                        m_pName = m_pName.Substring(0, m_pName.IndexOf(" "));

                    // The remaining 0xFF and NUL bytes are stripped after decoding, so padding
                    // does not show up in the name.
                    str = new byte[2];
                    str[0] = 0xff;
                    str[1] = 0xff;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    str[0] = 0;
                    str[1] = 0;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    str = new byte[1];
                    str[0] = 0;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    return true;
                case PVER.VER4:
                    // VER4 keeps the name in 14 words at 0x1000, which WriteSN pads with spaces.
                    // That is why every space is removed below, not only trailing ones.
                    if (this.Read2V(m_zhan, 0x1000, 14, out buff, out msg) == false)
                    {
                        return false;
                    }
                    if (buff[0] == 0xffff)
                    {
                        msg += Basic.L("设备没有名称\n");
                        return false;
                    }
                    str = Basic.INT2BYTE(buff);
                    m_pName = Encoding.Default.GetString(str);
                    m_pName = m_pName.Replace(" ", "");
                    str = new byte[2];
                    str[0] = 0xff;
                    str[1] = 0xff;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    str[0] = 0;
                    str[1] = 0;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    str = new byte[1];
                    str[0] = 0;
                    m_pName = m_pName.Replace(Encoding.Default.GetString(str), "");
                    // The ID is a 32-bit value with its low word first: buff[0] = 0x0002 and
                    // buff[1] = 0x0001 give 0x00010002. Basic.Long2Date converts it to m_ID.
                    if (this.Read2V( m_zhan, 0x2013, 2, out buff, out msg) == false) return false;
                    long ll = buff[1];
                    ll <<= 16;
                    ll |= buff[0];
                    m_ID = Basic.Long2Date(ll);
                    return true;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }

        }
        /// <summary>
        /// Converts a raw register value using the channel's settings. For example, 65526 on a
        /// signed channel with 1 step gives -10, then -1.0; 1234 with 2 steps gives 12.34.
        /// </summary>
        private double F获取值(int index, UInt16 val)
        {
            double ret;
            ret = val;
            if (m_tongdao[index].isfuhao == true)
            {
                // Values above 32767 are read as two's-complement negatives only for signed
                // channels. An unsigned channel keeps 0 to 65535.
                if (val > 32767) ret -= 65536;
            }
            for (int i = 0; i < m_tongdao[index].xiaoshu; i++) ret /= 10;
            return ret;
        }
        /// <summary>
        /// Reads live values into each channel's AD text. size is the number of registers to read.
        /// A value of 0 or above 32 becomes the channel count + 1, so a device with more than 31
        /// channels takes the two-block path.
        /// </summary>
        public bool ReadReal(ushort start, UInt16 size, out string msg)
        {
            if (size > 32 || size == 0) size = (UInt16)(m_tongdao.Length + 1);
            switch (m_ver)
            {
                case PVER.VER3:
                    // When the first channel is in MODE_MODBUS, every channel is read on its own,
                    // at its own station and address, and one channel's failure does not stop the
                    // others.
                    if (m_tongdao[0].mode == MODE.MODE_MODBUS)//ModBus通信协议
                    {
                        for (int i = 0; i < m_tongdao.Length; i++)
                        {
                            if (this.Read2V( m_tongdao[i].zhan, m_tongdao[i].address, 1, out UInt16[] buff, out msg) == false)
                            {
                                // A failed channel gets the failure text in AD, and the method
                                // still returns true.
                                m_tongdao[i].AD = "失败";
                            }
                            else
                            {
                                m_tongdao[i].AD = F获取值(i, buff[0]).ToString();
                            }
                        }

                    }
                    else
                    {
                        if (size <= 0) size = (UInt16)(m_tongdao.Length + 1);
                        // The live block begins 42 registers after start. For example, start 0
                        // reads from register 42.
                        start += 42;
                        if (this.isSendcaiji == true) this.Write1V( m_zhan, 106, 1, out msg);
                        // More than 32 values are split. The first 32 come from the live block,
                        // and the rest come from register 130 onward.
                        if (size > 32)//大于32路的设备
                        {
                            // In this path each value is a signed 16-bit number with one decimal.
                            // The wind-direction channel goes through FX instead.
                            if (this.Read2V( m_zhan, start, 32, out UInt16[] buffs, out msg) == false) return false;
                            for (int i = 0; i < 32; i++)
                            {
                                int ists = buffs[i];
                                if (ists > 32767) ists -= 65536;
                                if (this.m_tongdao[i].name == "风向")
                                {
                                    this.FX((ulong)ists, ref m_tongdao[i].AD, out msg);
                                }
                                else
                                {
                                    m_tongdao[i].AD = (ists / 10.0).ToString("0.0");
                                }
                            }
                            // The second block fills channels 32 and up. For example, 40 channels
                            // give size 41, which reads 9 words from register 130 and fills 8
                            // channels.
                            if (this.Read2V( m_zhan, 130, (ushort)(size - 32), out buffs, out msg) == false) return false;
                            for (int i = 0; i < size - 32 - 1; i++)
                            {
                                int ists = buffs[i];
                                if (ists > 32767) ists -= 65536;
                                if (this.m_tongdao[i + 32].name == "风向")
                                {
                                    this.FX((ulong)ists, ref m_tongdao[i + 32].AD, out msg);
                                }
                                else
                                {
                                    m_tongdao[i + 32].AD = (ists / 10.0).ToString("0.0");
                                }
                            }
                        }
                        else
                        {
                            // The single-block path honours each channel's sign and decimal
                            // settings through F获取值.
                            if (this.Read2V( m_zhan, start, size, out UInt16[] buff, out msg) == false) return false;
                            for (int i = 0; i < m_tongdao.Length; i++)
                            {
                                //为了同时满足负数与可以大于30000的值，将unit转为long
                                long ists = buff[i];
                                if ( (m_tongdao[i].name == "风向" )  )
                                {
                                    this.FX((ulong)ists, ref m_tongdao[i].AD, out msg);
                                }
                                else if (m_tongdao[i].name.Substring(0, 1) == "#")
                                {
                                    // A channel whose name starts with "#" spans two registers,
                                    // and the following register is the high word. For example,
                                    // 0x0010 then 0x0002 give 131088, shown as "13108.8".
                                    ists = buff[i + 1] * 65536 + buff[i];
                                    if (ists >= 2147483648) ists = 0 - ists;
                                    m_tongdao[i].AD = (ists / 10.0).ToString("0.0");
                                    // The second register of a "#" pair belongs to the next
                                    // channel, which shows "--" and is skipped by the extra i++.
                                    m_tongdao[i + 1].AD = "--";
                                    i++;
                                }
                                else
                                {
                                    m_tongdao[i].AD = F获取值(i, (UInt16)ists).ToString();
                                }
                            }
                        }

                        // The VER3 coordinate text comes from a stored application setting through
                        // the Visual Basic setting store, with "0/0" when nothing is stored.
                        m_GPS = Interaction.GetSetting("DTLV5", "Setting", "经纬度", "0/0");
                    }
                    msg = "";
                    return true;
                case PVER.VER4:
                    {
                        if (size <= 0) size = (UInt16)(m_tongdao.Length + 1);
                        UInt16[] buff;
                        // VER4 reads from register 40 onward: 2 leading words, two 32-bit
                        // coordinates, then the channels starting at index 6. That is why 6 words
                        // are added to size; only the channel count bounds the value loop.
                        if (this.Read2V( m_zhan, 40, (ushort)(size + 2 + 4), out buff, out msg) == false) return false;

                        for (int i = 0; i < m_tongdao.Length; i++)
                        {
                            String cstr;
                            cstr = m_tongdao[i].name;
                            // These channels are divided by 10 in integer form before the usual
                            // /10.0. For example, a raw 1234 becomes 123 and then "12.30".
                            if (cstr == "风速" || cstr == "压力" || cstr == "大气压力" || cstr == "气压")
                            {
                                buff[6 + i] /= 10;
                            }
                            if (m_tongdao[i].name == "风向")
                            {
                                this.FX(buff[6 + i], ref m_tongdao[i].AD, out msg);
                            }
                            else
                            {
                                // Unlike VER3, VER4 values are shown with two decimals and are
                                // treated as unsigned.
                                m_tongdao[i].AD = (buff[6 + i] / 10.0).ToString("0.00");
                            }
                        }
                        // Each coordinate has its high word first and is divided by 1,000,000. For
                        // example, words 0x0001 and 0x86A0 give 100000, which becomes 0.1.
                        double dd = buff[2];
                        dd *= 65536;
                        dd += buff[3];
                        dd /= 1000000.0;
                        m_GPS = dd.ToString() + "/";
                        dd = buff[4];
                        dd *= 65536;
                        dd += buff[5];
                        dd /= 1000000.0;
                        m_GPS += dd.ToString(); ;



                        return true;
                    }
                default:
                    msg = Basic.L("不支持的版本号!\n");
                    return false;
            }

        }
        /// <summary>
        /// Packs a value from 0 to 99 into BCD. For example, 23 becomes 2 * 16 + 3 = 0x23 = 35.
        /// </summary>
        private int int2bcd(int i)
        {
            return i / 10 * 16 + i % 10;
        }
        /// <summary>
        /// Writes six registers from 0: second, minute, hour, day, month and the year minus 2000,
        /// taken from dt.
        /// </summary>
        public bool SetTime(DateTime dt, out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    long[] lns = new long[7];
                    lns[0] = dt.Second;
                    lns[1] = dt.Minute;
                    lns[2] = dt.Hour;
                    lns[3] = dt.Day;
                    lns[4] = dt.Month;
                    lns[5] = dt.Year - 2000;
                    // The array has 7 slots, but only the first 6 are written, to registers 0 to
                    // 5.
                    return this.Write2V( m_zhan, 0, lns, lns.Length-1, out msg);
                    
                case PVER.VER4:
                    lns = new long[7];
                    // VER4 clock registers are BCD, as GetTime decodes them.
                    lns[0] = int2bcd(dt.Second);
                    lns[1] = int2bcd(dt.Minute);
                    lns[2] = int2bcd(dt.Hour);
                    lns[3] = int2bcd(dt.Day);                    
                    lns[4] = int2bcd(dt.Month);
                    lns[5] = int2bcd(dt.Year - 2000);
                    return this.Write2V( m_zhan, 0, lns, lns.Length - 1, out msg);
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }

        }
        /// <summary>
        /// Only VER3 supports a restart: 10 words starting at register 79, the first set to 2 and
        /// the rest 0.
        /// </summary>
        public bool Reboot(out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    UInt16[] uin = new UInt16[10];
                    uin[0] = 2;
                    this.Write2V( m_zhan, 79, uin, uin.Length, out msg);
                    return true;
                case PVER.VER4:
                    msg += "不支持的功能！";
                    return false;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }

        /// <summary>
        /// Only VER3 is handled here: 6 is written to register 79, then 1 to register 88. The
        /// second write is skipped if the first fails.
        /// </summary>
        public bool ClearUpData(out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    if (this.Write1V( m_zhan, 79, 6, out msg) == false) return false;
                    return this.Write1V( m_zhan, 88, 1, out msg);
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// Clears stored data by writing to a register pair that depends on the version. The second
        /// write happens only after the first succeeds.
        /// </summary>
        public bool ClearData(out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    if (this.Write1V( m_zhan, 79, 1, out msg) == false) return false;
                    return this.Write1V( m_zhan, 88, 1, out msg);
                case PVER.VER4:
                    if (this.Write1V( m_zhan, 98, 1, out msg) == false) return false;
                    return this.Write1V( m_zhan, 107, 1, out msg);
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }

        /// <summary>
        /// Writes the station name and then the channel list. On VER4 it also writes the ID. Any
        /// failing step stops the sequence, so earlier writes stay on the device.
        /// </summary>
        public bool WriteSN(string name, string taodao, DateTime id, out string msg)
        {
            switch (m_ver)
            {
                case PVER.VER3:
                    ushort []  bufs;
                    // A VER3 name is cut to 15 characters. The appended space is then replaced by
                    // a NUL terminator, which ReadSN relies on to find the end.
                    if (name.Length >= 15) name = name.Substring(0, 15);
                    name += " ";
                    byte[] str = Encoding.Default.GetBytes(name);
                    str[str.Length - 1] = 0;
                    bufs = Basic.BYTE2INT(str);
                    if (this.Write2V( m_zhan, 8197, bufs, bufs.Length, out msg) == false)
                    {
                        msg += Basic.L("写入名称失败!\n");
                        return false;
                    }
                    if (WriteTongDao(taodao, out msg) == false) return false;
                    return true;
                case PVER.VER4:
                    ushort[] buff;


                    // The while loop with a break acts as an if: names longer than 14 characters
                    // are cut to 14, and shorter ones are padded with spaces to fill the fixed
                    // 14-word area.
                    while (name.Length > 14)
                    {
                        name = name.Substring(0, 14);
                        break;
                    }
                    while (name.Length < 14)
                    {
                        name += " ";
                    }
                    
                    buff = Basic.BYTE2INT(Encoding.Default.GetBytes(name));
                    if (this.Write2V( m_zhan, 0x1000, buff, buff.Length, out msg) == false)
                    {
                        msg += Basic.L("写入名称失败!\n");
                        return false;
                    }
                    // The ID is stored as a low word, then a high word. For example, 0x00012345
                    // becomes 0x2345 then 0x0001.
                    long[] nsd = new long[2];
                    nsd[0] = Basic.Data2Long(id);
                    nsd[1] = nsd[0] / 65536;
                    nsd[0] = nsd[0] % 65536;
                    if (this.Write2V( m_zhan, 0x100E, nsd, 2, out msg) == false)
                    {
                        msg += Basic.L("写入唯一ID失败!\n");
                        return false;
                    }
                    if (WriteTongDao(taodao, out msg) == false) return false;
                    return true;
                default:
                    msg = Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// Computes how many history records are stored from a 32-bit counter with its high word
        /// first. Each record is the channel count plus 2 words on VER3, or plus 6 on VER4.
        /// </summary>
        public bool GetHistoryCount(ref long ret, out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    if (this.Read2V( m_zhan, 74, 2, out UInt16[] bufn, out msg) == false)
                    {
                        return false;
                    }
                    // For example, with 4 channels a record is 6 words, so a counter of 1200 gives
                    // 1200 / 6 / 2 = 100.
                    ret = (bufn[0] * 65536 + bufn[1]) / (m_tongdao.Length + 2) / 2;
                    return true;
                case PVER.VER4:
                    if (this.Read2V( m_zhan, 95, 2, out bufn, out msg) == false)
                    {
                        return false;
                    }
                    ret = (bufn[0] * 65536 + bufn[1]) / (m_tongdao.Length + 6) / 2;
                    return true;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// Reads the history header to set m_startTime and m_savestep. When the header does not
        /// parse as a date, only m_startTime is set, from the first record.
        /// </summary>
        public bool GetHistoryStartTime(out string msg)
        {
            ushort[] buff;
            // The header is 8 words in file page 0xF at record 0x7FF7: year, month, day, hour,
            // minute and second, then the step as two words with the high word first.
            if (this.ReadFile(this.m_zhan, 0XF, 0x7FF7, 8, out buff, out msg) == false)
            {
                return false;
            }

            if (DateTime.TryParse(buff[0].ToString() + "-" + buff[1].ToString() + "-" + buff[2].ToString() +
                 " " + buff[3].ToString() + ":" + buff[4].ToString() + ":" + buff[5].ToString(), out m_startTime) == true)
            {
                m_savestep = buff[6] * 65536 + buff[7];
                // A step that is a whole number of minutes drops the seconds. For example, a step
                // of 300 zeroes the seconds, but keeps the minutes because 300 is not a multiple
                // of 3600.
                if (m_savestep % 60 == 0) m_startTime = m_startTime.AddSeconds(0 - m_startTime.Second);
                if (m_savestep % 3600 == 0) m_startTime = m_startTime.AddMinutes(0 - m_startTime.Minute).AddSeconds(0 - m_startTime.Second);
                return true;
            }

            // If the header does not parse as a date, the start time is taken from the first field
            // of the first history record instead.
            string[] cs = new string[50];
            // cs has 50 slots, and GetHistory fills slot i + 2 for each channel, so this fallback
            // holds at most 48 channels.
            if (this.GetHistory(0, cs, out msg) == true)
            {
                try
                {
                    DateTime.TryParse(cs[0], out m_startTime);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Reads history record index into ret. ret[0] gets the timestamp, ret[1] gets the
        /// coordinates (VER4 only), and ret[2] onward get one text value per channel. ret must have
        /// at least the channel count + 2 slots.
        /// </summary>
        public bool GetHistory(long index, string[] ret, out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    ushort[] bufs;
                    // Records are laid out back to back, so a record's word address is split into
                    // page and offset. For example, with 4 channels, index 6000 gives word 36000,
                    // which is page 1, offset 3232.
                    int n2 = (int)(index * (m_tongdao.Length + 2) / 32768);
                    ushort n3 = (ushort)(index * (m_tongdao.Length + 2) % 32768);
                    if (this.ReadFile( m_zhan, n2, n3, m_tongdao.Length + 2, out bufs, out msg) == false) return false;
                    // The timestamp has its low word first, the reverse of the VER4 coordinate
                    // words below.
                    long l1 = bufs[1];
                    l1 *= 65536;
                    l1 += bufs[0];



                    // VER3 timestamps use a fixed "yyyy-MM-dd HH:mm:ss" format. VER4 uses the
                    // default DateTime text.
                    ret[0] = Basic.Long2Date(l1).ToString("yyyy-MM-dd HH:mm:ss");
                    for (int i = 0; i <= m_tongdao.Length - 1; i++)
                    {
                        if (m_tongdao[i].name == "风向")
                        {
                            // Wind direction goes through FX, as in the live readings. The other
                            // channels use their sign and decimal settings.
                            FX(bufs[2 + i], ref ret[i + 2], out msg);
                        }
                        else
                        {
                            ret[i + 2] = F获取值(i, bufs[2 + i]).ToString();
                        }
                    }
                    return true;
                case PVER.VER4:
                    // A VER4 record holds 6 extra words: a 2-word timestamp and two 2-word
                    // coordinates.
                    n2 = (int)(index * (m_tongdao.Length + 6) / 32768); //处理跳页
                    UInt16 zdz = (ushort)(index * (m_tongdao.Length + 6) % 32768);
                    // VER4 keeps retrying every 300 ms until ReadFile succeeds. There is no
                    // attempt limit.
                    while (this.ReadFile( m_zhan, n2, zdz, m_tongdao.Length + 6, out bufs, out msg) == false)
                    {
                        Thread.Sleep(300);
                    }
                    l1 = bufs[1];
                    l1 *= 65536;
                    l1 += bufs[0];
                    ret[0] = Basic.Long2Date(l1).ToString();

                    // Coordinates have their high word first and are divided by 1,000,000, the
                    // same as in ReadReal's VER4 path.
                    double dd = bufs[2];
                    dd *= 65536;
                    dd += bufs[3];
                    dd /= 1000000.0;
                    ret[1] = dd.ToString() + "/";
                    dd = bufs[4];
                    dd *= 65536;
                    dd += bufs[5];
                    dd /= 1000000.0;
                    ret[1] += dd.ToString();

                    for (int i = 0; i < m_tongdao.Length; i++)
                    {
                        // History values are always read as signed with one decimal, so 65526
                        // gives -1.
                        if (bufs[6 + i] > 32767)
                            ret[i + 2] = ((bufs[6 + i] - 65536) / 10.0).ToString();
                        else
                            ret[i + 2] = (bufs[6 + i] / 10.0).ToString();
                        // Wind speed is divided by 10 once more after the first scaling. For
                        // example, a raw 1234 gives "12.34".
                        if (m_tongdao[i].name == "风速") ret[i + 2] = (Basic.GetStringNum(ret[i + 2]) / 10.0).ToString();
                    }


                    return true;

                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }

        /******************************************************************/
        public bool GetTime(ref DateTime ret, out string msg)
        {
            // Reads the device clock. Any failure, including text that does not convert to a date,
            // sets ret to the 2000-01-01 fallback and returns false.
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    ushort[] nums;
                    // Registers 0 to 5 hold second, minute, hour, day, month and year, in the same
                    // order SetTime writes them.
                    if (this.Read2V( m_zhan, 0, 6, out nums, out msg) == false)
                    {
                        ret = Convert.ToDateTime("2000-01-01 00:00:00");
                        return false;
                    }
                    try
                    {
                        // VER3 keeps plain numbers, and "20" is put in front of the year text.
                        ret = Convert.ToDateTime("20" + nums[5].ToString() + "-" + nums[4].ToString() + "-" +
                                nums[3].ToString() + " " + nums[2].ToString() + ":" + nums[1].ToString() + ":" + nums[0].ToString());
                        return true;
                    }
                    catch (Exception)
                    {
                        ret = Convert.ToDateTime("2000-01-01 00:00:00");
                        return false;
                    }
                case PVER.VER4:
                    if (this.Read2V( m_zhan, 0, 6, out nums, out msg) == false)
                    {
                        ret = Convert.ToDateTime("2000-01-01 00:00:00");
                        return false;
                    }
                    for (int i = 0; i < 6; i++)
                    {
                        // VER4 registers are BCD. For example, 0x59 (89) decodes to 5 * 10 + 9 =
                        // 59.
                        nums[i] = (UInt16)(nums[i] / 16 * 10 + nums[i] % 16);
                    }
                    try
                    {
                        ret = Convert.ToDateTime(nums[5].ToString() + "-" + nums[4].ToString() + "-" +
                                nums[3].ToString() + " " + nums[2].ToString() + ":" + nums[1].ToString() + ":" + nums[0].ToString());
                        return true;
                    }
                    catch (Exception)
                    {
                        ret = Convert.ToDateTime("2000-01-01 00:00:00");
                        return false;
                    }

                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// VER4 only. Reads the 12-byte phone slot at 0x4000 + 6 * index (index 3 is at 0x4012) as
        /// ASCII. The text is appended to txt, so the caller supplies an empty string for a clean
        /// result.
        /// </summary>
        public bool GetPhone(int index, ref string txt, ref string msg)
        {
            switch (m_ver)
            {
                case PVER.VER3:
                    msg = "此版本不支持此功能!";
                    return false;
                case PVER.VER4:
                    if (this.Read2V( m_zhan, (ushort)(0x4000 + 6 * index), 6, out ushort[] buff, out msg) == false)
                    {
                        return false;
                    }
                    byte[] fmm = Basic.INT2BYTE(buff);
                    // Any NUL padding written by SetPhone stays in the appended text.
                    txt += Encoding.ASCII.GetString(fmm);
                    return true;
                default:
                    msg += "不支持的版本号!\n";
                    return false;
            }
        }
        /// <summary>
        /// VER4 only. Stores up to 12 ASCII characters in the 6-register phone slot for index, the
        /// slot that GetPhone reads.
        /// </summary>
        public bool SetPhone(int index, string txt, ref string msg)
        {
            switch (m_ver)
            {
                case PVER.VER3:
                    msg = "此版本不支持此功能!";
                    return false;
                case PVER.VER4:
                    // A shorter number is padded with NULs to fill the 6-word slot.
                    ushort[] buff = Basic.BYTE2INT(Encoding.ASCII.GetBytes(txt.PadRight(12, '\0')));
                    // Exactly 6 words are sent, so only the first 12 bytes of a longer number
                    // reach the device.
                    if (this.Write2V( m_zhan, 0x4000 + 6 * index, buff, 6, out msg) == false)
                    {
                        return false;
                    }

                    return true;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }

        /// <summary>
        /// VER4 only. Reads SMS slot index, a block of 256 registers at 0x3800 + 256 * index. The
        /// first word is the interval, returned in jg, and the UTF-16 text after it ends at a NUL.
        /// The text is appended to txt.
        /// </summary>
        public bool GetSMS(int index, ref long jg, ref string txt, ref string msg)
        {

            switch (m_ver)
            {
                case PVER.VER3:
                    msg = "此版本不支持此功能!";
                    return false;
                case PVER.VER4:
                    int inc = 0;
                    // Two zero bytes decoded as UTF-16 give the single NUL character that ends the
                    // stored text.
                    string jieshu = Encoding.Unicode.GetString(new byte[2]);
                    while (inc < 256)
                    {
                        // 6 registers per read at increasing offsets. A 256-register block allows
                        // at most 43 reads (offsets 0 to 252) before the loop gives up looking for
                        // the end.
                        if (this.Read2V( m_zhan, (ushort)(0x3800 + 256 * index + inc), 6, out ushort[] buff, out msg) == false)
                        {
                            return false;
                        }
                        if (inc == 0) jg = buff[0];
                        inc += 6;
                        byte[] fmm = Basic.INT2BYTE(buff);
                        txt += Encoding.Unicode.GetString(fmm);
                        // The search starts at position 1 because position 0 is the interval word
                        // decoded as a character, which is NUL when the interval is 0.
                        if (txt.IndexOf(jieshu, 1, StringComparison.Ordinal) != -1) break;
                    }
                    // Skips the first character, which is the interval word decoded as text (NUL
                    // for an interval of 0), and cuts at the terminator after it.
                    txt = txt.Substring(1, txt.IndexOf(jieshu, 1, StringComparison.Ordinal) - 1);
                    return true;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// Writes SMS slot index in the layout GetSMS reads: the interval at the block start, then
        /// the text from the next register. It does not check m_ver.
        /// </summary>
        public bool SetSMS(int index, UInt16 jg, string txt, ref string msg)
        {
            if (this.Write1V( m_zhan, (ushort)(0x3800 + 256 * index), jg, out msg) == false)
            {
                return false;
            }
            // A NUL is appended before encoding, so the stored text carries the terminator that
            // GetSMS searches for.
            ushort[] buff = Basic.BYTE2INT(Encoding.Unicode.GetBytes(txt + Encoding.Unicode.GetString(new byte[2])));
            if (this.Write2V( m_zhan, 0x3800 + 256 * index + 1, buff, buff.Length, out msg) == false) return false;
            return true;
        }
        /***************************************************************************/
        public virtual bool CloseDevice()
        {
            // Needs the port lock. If another request holds it for the full 2 seconds, the port is
            // left open and false is returned.
            if (m_port != null)
            {
                object port = this.m_port.WaitPort();
                // Another request still holds the port, so it cannot be closed now.
                if (port == null) return false;
                // Serial ports are closed and disposed; Sockets are closed only if still
                // connected.
                switch (port.GetType().ToString())
                {
                    case "System.IO.Ports.SerialPort":
                        SerialPort port1 = port as SerialPort;
                        if (port1.IsOpen == true) port1.Close();
                        port1.Dispose();
                        break;
                    case "System.Net.Sockets.Socket":
                        Socket port2 = port as Socket;
                        if (port2.Connected == true) port2.Close();
                        break;
                    // Other port types, such as TcpClient, are not closed here; they are only
                    // dropped with m_port.
                    default: break;
                }
                // The lock taken above is never released. Its LOCKPORT is dropped here, so nothing
                // waits on it again through m_port.
                m_port = null;//拷贝 null没有Close,会导致出错
            }
            return true;
        }
        /// <summary>
        /// Reads the storage step. The register counts in units of 5, so a stored 12 gives 60.
        /// </summary>
        public bool GetSaveStep(ref long step, out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    ushort[] bufn;
                    if (this.Read2V( m_zhan, 8195, 1, out ushort[] buff, out msg) == false) return false;
                    step = buff[0] * 5;
                    return true;
                case PVER.VER4:
                    if (this.Read2V( m_zhan, 0x5001, 1, out bufn, out msg) == false)
                    {
                        return false;
                    }
                    step = bufn[0] * 5;
                    return true;
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }
        /// <summary>
        /// Stores the step in units of 5, rounding down. For example, 7 is stored as 1 and reads
        /// back as 5.
        /// </summary>
        public bool SetSaveStep(int n0, out string msg)
        {
            msg = "";
            switch (m_ver)
            {
                case PVER.VER3:
                    n0 = n0 / 5;
                    return this.Write1V( m_zhan, 8195, (ushort)n0, out msg);
                case PVER.VER4:
                    n0 = n0 / 5;
                    return this.Write1V( m_zhan, 0x5001, (ushort)n0, out msg);
                default:
                    msg += Basic.L("不支持的版本号!\n");
                    return false;
            }
        }

        /// <summary>
        /// Lists each channel's correction table as text: a "[通道n]" line, then one "raw,corrected"
        /// line per pair. The table sits at 0x3000, with a header of word offsets (one per channel,
        /// plus an end marker) followed by raw and corrected word pairs, as WriteAdJust builds
        /// them.
        /// </summary>
        public bool ReadAdJust(ref string str, out string msg)
        {
            msg = "";
            int num;
            ushort[] buff;
            UInt16[] nums;
            str = "";
            for (int i = 0; i < this.m_tongdao.Length; i++)
            {
                // Channel i's entry is its header word and the next one, which give where its
                // pairs start and where the next channel's start.
                if (this.Read2V( m_zhan, (ushort)(0x3000 + i), 2, out buff, out msg) == false)
                {
                    msg = "通讯不成功!";
                    return false;

                }
                // The listing stops at the first channel whose header looks unset or reversed;
                // later channels are not read.
                if (buff[0] > buff[1] || buff[0] == 0 || buff[0] == 0xffff) break;
                str = str + "[通道" + (i + 1).ToString() + "]" + "\r\n";
                // The difference is the channel's word count, at most 200, so at most 100 pairs.
                // For example, header words 3 and 7 give 4 words, which is 2 pairs.
                num = buff[1] - buff[0];
                if (num > 200)
                {
                    msg = "校正表表头错误!";
                    return false;
                }
                if (num != 0)
                {
                    // The pairs are read from 0x3000 plus the start offset, because the offsets
                    // count from the start of the table.
                    if (this.Read2V( m_zhan, (ushort)(0x3000 + buff[0]), (ushort)num, out nums, out msg) == false)
                    {
                        msg = "通讯不成功!";
                        return false;
                    }
                    for (int j = 0; j < num / 2; j++)
                    {
                        // The raw value is printed as stored. The corrected value is scaled by the
                        // channel's sign and decimal settings, which reverses WriteAdJust's
                        // scaling.
                        str = str + nums[j * 2] + "," + F获取值(i, nums[j * 2 + 1]) + "\r\n";
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Turns correction text into the word image that ReadAdJust reads back: a header of
        /// offsets followed by the pair data. The image is returned rather than written. It returns
        /// null with msg set on the first bad line. maxhead of 0 or less means the channel count +
        /// 1.
        /// </summary>
        public ushort[] WriteAdJust(string str, int maxhead, out string msg)
        {
            msg = "";
            if (maxhead <= 0) maxhead = this.m_tongdao.Length + 1;
            // The header has room for 40 entries, and the data area for 2048 words, which is 1024
            // pairs.
            ushort[] head = new UInt16[20 * 2];
            ushort[] full = new UInt16[1024 * 2];
            str = str.Replace("\r", "");
            string[] lines = str.Split('\n');
            int chang = -1;
            int wei = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string one = lines[i];
                one = one.Replace("\t", ",");
                one = one.Replace("，", ",");
                one = one.Replace(" ", "");
                if (one.Length == 0) continue;
                // A line starting with "[" opens the next channel in order; the text inside the
                // brackets is not read. Its header entry is the data word offset at that point.
                if (one.Substring(0, 1) == "[")
                {
                    chang++;
                    head[chang] = (ushort)wei;
                    continue;
                }
                // Pair lines before the first "[" line have no channel, so they are rejected.
                if (chang < 0)
                {
                    msg = "必须有通道编号!";
                    return null;
                }
                string[] cs = one.Split(',');
                if (cs.Length != 2)
                {
                    msg = "第" + (i + 1).ToString() + "行有问题:" + one;
                    return null;
                }
                ushort a1;
                if (ushort.TryParse(cs[0], out a1) == false)
                {
                    msg = "第" + (i + 1).ToString() + "行有问题,无法转换原始数据:" + one;
                    return null;
                }
                double d1;
                if (double.TryParse(cs[1], out d1) == false)
                {
                    msg = "第" + (i + 1).ToString() + "行有问题,无法转换校正后数据:" + one;
                    return null;
                }
                string[] css;
                css = d1.ToString().Split('.');
                // The corrected value may not have more fractional digits than the channel's
                // decimal steps. For example, with 1 step "2.5" passes and "2.55" fails.
                if (css.Length == 2 && css[1].Length > m_tongdao[chang].xiaoshu)
                {
                    msg = "第" + (i + 1).ToString() + "行有问题,当前通道小数位过多,最多支持:" + m_tongdao[chang].xiaoshu.ToString() +
                        ",行内容:" + one;
                    return null;
                }
                // Scales the corrected value to an integer. For example, 2.5 with 1 step becomes
                // 25, stored after the raw value.
                for (int j = 0; j < m_tongdao[chang].xiaoshu; j++) d1 *= 10;
                full[wei] = a1;
                wei++;
                full[wei] = (ushort)d1;
                wei++;
            }
            //计算出备用head的长度
            int stat = head.Length - 1;
            // Scans back from the end of the header to find its last meaningful entry, where the
            // offset changes from the entry before it.
            for (; stat > 0; stat--)
            {
                if (head[stat] != 0)
                    if (head[stat - 1] != head[stat]) break;
            }
            // Adds an end marker equal to the total data length, so the last channel's word count
            // can be taken from it.
            head[++stat] = (ushort)wei;
            // Empty channels up to maxhead repeat the end marker, so each has a word count of 0.
            for (int i = stat + 1; i < maxhead; i++) head[i] = head[stat];
            if (stat < maxhead) stat = maxhead; else stat++;
            // Moves every offset past the header itself. Example with 2 channels, maxhead 3 and
            // data of 4 words then 2 words: the header 0, 4, 6 becomes 3, 7, 9.
            for (int i = 0; i < stat; i++) head[i] += (ushort)stat;
            // The result is the header words followed by the data. The example above gives 9
            // words: 3, 7, 9, then the six data words.
            ushort[] buff = new UInt16[stat + wei];
            for (int i = 0; i < stat; i++) buff[i] = head[i];
            for (int i = 0; i < wei; i++) buff[i + stat] = full[i];

            return buff;
        }
        /**************************************************************************/
        public bool ReadDO(byte zhan, int start, out string msg)
        {
            // Returns true only when the read succeeds and the coil is off. An on coil returns
            // false, the same as a failed read.
            if (this.Read2DO(zhan, start, 1, out bool[] buff, out msg) == false) return false;
            if (buff[0] == true) return false;
            return true;
        }
        /// <summary>
        /// Reads size coils from start with function 1 and unpacks their bits into buff.
        /// </summary>
        public bool Read2DO(byte zhan, int start, int size, out bool[] buff, out string msg)
        {
            msg = "";
            if (size < 0)
            {
                buff = null;
                return false;
            }
            if (start < 0)
            {
                buff = null;
                return false;
            }
            // Frame layout shared by the fixed 8-byte requests: station, function, start (high,
            // low), count (high, low), then the CRC low byte first.
            byte[] tx = new byte[8];
            tx[0] = zhan;
            tx[1] = 0x01;
            tx[2] = (byte)(start / 256);
            tx[3] = (byte)(start % 256);
            tx[4] = (byte)(size / 256);
            tx[5] = (byte)(size % 256);
            int crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
            tx[6] = (byte)(crc % 256);
            tx[7] = (byte)(crc / 256);
            int num;
            // The reply has 5 fixed bytes plus one data byte per 8 coils, rounded up. For example,
            // 10 coils give 2 + 5 = 7 bytes.
            if ((size % 8) != 0)
                num = size / 8 + 6;
            else
                num = size / 8 + 5;
            if (this.SendData(tx, m_delay, num, true, out msg) == false)
            {
                buff = null;
                return false;
            }
            // The station check runs on m_Rx after SendData returns, the same test the transport
            // already applied.
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                buff = null;
                return false;
            }
            buff = new bool[size];
            for (int i = 0; i < size; i++)
            {
                // Coil i is bit i % 8 of data byte i / 8, lowest bit first, with the data starting
                // at m_Rx[3].
                if ((m_Rx[3 + i / 8] & (1 << (i % 8))) != 0)
                    buff[i] = true;
                else
                    buff[i] = false;

            }
            return true;
        }
        /// <summary>
        /// Reads discrete inputs with function 2. The expected length is one data byte per 8
        /// inputs, rounded up, plus 5. For example, 16 inputs give 7 bytes.
        /// </summary>
        public bool ReadDI(byte zhan, int start, int size, ref bool[] buff, ref string msg)
        {
            if (size < 0)
            {
                return false;
            }
            if (start < 0)
            {
                return false;
            }
            byte[] tx = new byte[8];
            tx[0] = zhan;
            tx[1] = 0x02;
            tx[2] = (byte)(start / 256);
            tx[3] = (byte)(start % 256);
            tx[4] = (byte)(size / 256);
            tx[5] = (byte)(size % 256);
            int crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
            tx[6] = (byte)(crc % 256);
            tx[7] = (byte)(crc / 256);
            // (size + 7) / 8 is the same round-up as the branch in Read2DO.
            if (this.SendData(tx, m_delay, (size + 7) / 8 + 5, true, out msg) == false) return false;
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }
            buff = new bool[size + 1];
            for (int i = 0; i <= size; i++)
            {
                // Bits are unpacked from m_Rx[3] onward, lowest bit first, as in Read2DO.
                if ((m_Rx[3 + i / 8] & (1 << (i % 8))) != 0)
                    buff[i] = true;
                else
                    buff[i] = false;

            }
            return true;
        }
        /// <summary>
        /// Reads size holding registers from index with function 3, splitting the read into chunks
        /// of m_OneReadByte registers. For example, size 14 sends requests for 6, 6 and 2 registers
        /// at index, index + 6 and index + 12. Any failing chunk ends the call with false.
        /// </summary>
        public bool Read2V(byte zhan, UInt16 index, UInt16 size, out UInt16[] buff, out string msg)
        {
            byte[] tx = new byte[8];
            buff = new UInt16[size];
            int i = 0;
            do
            {
                byte num = 0;
                // The count goes into a single byte (tx[5]), so the chunk size must stay at or
                // below 255.
                if (size - i > m_OneReadByte) num = (byte)m_OneReadByte;
                else num = (byte)(size - i);
                tx[0] = zhan;
                tx[1] = 3;
                tx[2] = (byte)((index + i) / 256);
                tx[3] = (byte)((index + i) % 256);
                tx[4] = 0;
                tx[5] = num;
                // The CRC is appended low byte first, the order the reply checks expect.
                long crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
                tx[6] = (byte)(crc % 256);
                tx[7] = (byte)(crc / 256);
                // The reply is station, function, byte count, 2 bytes per register and 2 CRC
                // bytes. For example, 6 registers expect 17 bytes.
                if (this.SendData(tx, m_delay, num * 2 + 5, true, out msg) == false) return false;
                if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
                {
                    msg = "回复的不是本条指令.";
                    return false;
                }

                for (int j = 0; j < num; j++)
                {
                    // Registers are big-endian in the reply. For example, bytes 0x01 0x2C give
                    // 300.
                    buff[j + i] = (m_Rx[3 + j * 2]);
                    buff[j + i] <<= 8;
                    buff[j + i] |= m_Rx[3 + j * 2 + 1];
                }
                i += num;
            } while (i < size);
            return true;
        }
        /// <summary>
        /// Reads input registers with function 4 in a single request, with no chunking. The whole
        /// reply of size * 2 + 5 bytes must therefore fit the receive buffers.
        /// </summary>
        public bool ReadAI(byte zhan, ushort  start, ushort  size, out UInt16[] buff, out string msg)
        {
            buff = null;
            byte[] tx = new byte[8];
            tx[0] = zhan;//站号
            tx[1] = 4;
            tx[2] = (byte)(start / 256);//00启始地址
            tx[3] = (byte)(start % 256);//地址
            tx[4] = (byte)(size / 256);
            tx[5] = (byte)(size % 256);
            int crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
            tx[6] = (byte)(crc % 256);
            tx[7] = (byte)(crc / 256);
            // Data words start at m_Rx[3], high byte first, as in Read2V.
            if (SendData(tx, m_delay, size * 2 + 5, true, out msg) == false) return false;
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }

            {
                buff = new UInt16[size];
                for (int i = 0; i < size; i++)
                {
                    buff[i] = (m_Rx[i * 2 + 3]);
                    buff[i] <<= 8;
                    buff[i] |= m_Rx[i * 2 + 4];
                }
                return true;
            }
        }
        /// <summary>
        /// Sets one coil with function 5. On is sent as 0xFF00 and off as 0x0000, and the reply is
        /// the 8-byte echo.
        /// </summary>
        public bool Write1DO(byte zhan, int index, bool val, out string msg)
        {
            byte[] tx = new byte[8];
            tx[0] = zhan;
            tx[1] = 5;
            tx[2] = (byte)(index / 256);
            tx[3] = (byte)(index % 256);
            // Any value other than 0xFF00 or 0x0000 is not a valid coil value for this function,
            // so only these two are built.
            if (val == true) tx[4] = 0xff; else tx[4] = 0;
            tx[5] = 0x00;
            int crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
            tx[6] = (byte)(crc % 256);
            tx[7] = (byte)(crc / 256);
            if (this.SendData(tx, m_delay, 8, true, out msg) == false) return false;
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes one register with function 6. The value goes high byte first, and the reply is
        /// the 8-byte echo of the request.
        /// </summary>
        public bool Write1V(byte zhan, UInt16 index, UInt16 val, out string msg)
        {
            byte[] tx = new byte[8];
            tx[0] = zhan;//站号
            tx[1] = 6;
            tx[2] = (byte)(index / 256);
            tx[3] = (byte)(index % 256);
            tx[4] = (byte)(val / 256);
            tx[5] = (byte)(val % 256);
            int crc = Basic.CRC16(tx, 0, 6, m_CRC颠倒);
            tx[6] = (byte)(crc % 256);
            tx[7] = (byte)(crc / 256);
            if (this.SendData(tx, m_delay, 8, true, out msg) == false) return false;
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes size coils with function 0x0F. The coil states are packed lowest bit first after
        /// a byte count. The reply is 8 bytes.
        /// </summary>
        public bool Write2DO(byte zhan, int start, int size, bool[] buff, out string msg)
        {
            msg = "";
            if (size < 0)
            {
                return false;
            }
            if (start < 0)
            {
                return false;
            }
            // Sized for 7 header bytes, (size - 1) / 8 + 1 data bytes and 2 CRC bytes. For
            // example, 10 coils give 2 data bytes and an 11-byte frame.
            byte[] tx = new byte[8 + (size - 1) / 8 + 2];
            tx[0] = zhan;//站号
            tx[1] = 0x0F;
            tx[2] = (byte)(start / 256);
            tx[3] = (byte)(start % 256);
            tx[4] = (byte)(size / 256);
            tx[5] = (byte)(size % 256);
            // The byte count rounds up. For example, 8 coils need 1 byte and 9 coils need 2.
            tx[6] = (byte)((size - 1) / 8 + 1);//字节数
            for (int i = 0; i < size; i++)
            {
                // Only set bits are written, because the new array starts at zero.
                if (buff[i] == true)
                    tx[7 + i / 8] |= (byte)(1 << (i % 8));
            }
            // The CRC covers everything except the last two slots, which receive it low byte
            // first.
            int crc = Basic.CRC16(tx, 0, tx.Length - 2, m_CRC颠倒);
            tx[tx.Length - 2] = (byte)(crc % 256);
            tx[tx.Length - 1] = (byte)(crc / 256);
            if (this.SendData(tx, m_delay, 8, true, out msg) == false) return false;
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Copies the first size words into longs for the long overload. buff must hold at least
        /// size elements.
        /// </summary>
        public bool Write2V(byte zhan, int index, ushort[] buff, int size, out string msg)
        {
            long[] ls = new long[size];
            for(int i=0;i<ls.Length ;i++)
            { ls[i] = buff[i]; }
            return this.Write2V(zhan, index, ls, size, out msg);
            
        }
        /// <summary>
        /// Writes registers from index with function 0x10, in chunks of m_OneReadByte registers.
        /// Each chunk is a separate request, so a failure partway leaves the earlier chunks written
        /// on the device.
        /// </summary>
        public bool Write2V(byte zhan, int index, long[] buff, int size,out string  msg)
        {
            msg = "";
            if (size > buff.Length + 1) return false;
            int i = 0;
            do
            {
                byte num = 0;
                if (size - i > m_OneReadByte) num = (byte)m_OneReadByte;
                else num = (byte)(size - i);
                // A chunk frame is 7 header bytes, 2 bytes per register and 2 CRC bytes. For
                // example, 6 registers give 21 bytes.
                byte[] tx = new byte[num * 2 + 7 + 2];
                tx[0] = zhan;//站号
                tx[1] = 0x10;
                tx[2] = (byte)((index + i) / 256);
                tx[3] = (byte)((index + i) % 256);
                tx[4] = 0;//数量 00
                tx[5] = num;
                tx[6] = (byte)(num * 2);

                for (int j = 0; j < num; j++)
                {
                    long val = buff[i + j];
                    // Negative values are stored as their 16-bit two's complement. For example, -1
                    // becomes 65535, sent as FF FF.
                    if (val < 0) val = 65536 + val;//将负值转换正值，
                    tx[7 + j * 2] = (byte)(val / 256);
                    tx[8 + j * 2] = (byte)(val % 256);
                }
                long crc = Basic.CRC16(tx, 0, tx.Length - 2, m_CRC颠倒);
                tx[tx.Length - 2] = (byte)(crc % 256);
                tx[tx.Length - 1] = (byte)(crc / 256);
                // Each chunk expects the 8-byte reply: station, function, start, count and CRC.
                if (this.SendData(tx, m_delay, 8, true, out msg) == false) return false;
                if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
                {
                    msg = "回复的不是本条指令.";
                    return false;
                }

                i += num;
            } while (i < size);
            return true;
        }
        /// <summary>
        /// Page number for a record offset, with 32768 records per page. For example, 70000 gives
        /// page 2, matching ReadFile's addressing.
        /// </summary>
        public int Getpage(int index)
        {
            return index / 32768;
        }

        /// <summary>
        /// Reads size records from a file page with the file-record function 0x14. The offset must
        /// be within the page (0 to 32767), and the page advances as the running offset passes
        /// 32768.
        /// </summary>
        public bool ReadFile(byte zhan, int page, UInt16 index, int size, out UInt16[] buff, out string msg)
        {
            msg = "";
            buff = null;
            if (size < 0) return false;
            // A starting offset must fit within one page.
            if (index > 32767)
            {
                msg = "读取文件不能大于32768!";
                return false;
            }
            byte[] tx = new byte[12];
            int i = 0;
            buff = new UInt16[size];
            byte onelen = 0;
            do
            {
                byte num;
                if (size - i > m_OneReadByte) num = (byte)m_OneReadByte;
                else num = (byte)(size - i);
                // Two requests in a row never have the same length; a repeated length is cut by
                // one. For example, size 14 is read as 6, 5 and then 3 records.
                if (onelen == num) num = (byte)(onelen - 1);
                int start1 = index;
                start1 += i;
                // The page is recomputed for each chunk, so an offset past 32767 carries into the
                // next page. For example, page 0 with offset 32770 becomes page 1, offset 2.
                int page1 = page + start1 / 32768;
                start1 %= 32768;
                onelen = num;

                tx[0] = zhan;
                // Request layout: byte count 7 and reference type 6, then the file number (page),
                // the record number and the record count, each high byte first.
                tx[1] = 0x14;
                tx[2] = 0x7;
                tx[3] = 0x06;
                tx[4] = (byte)(page1 >> 8);
                tx[5] = (byte)(page1);
                tx[6] = (byte)(start1 >> 8);
                tx[7] = (byte)(start1);
                tx[8] = (byte)(num >> 8);
                tx[9] = num;
                int crc = Basic.CRC16(tx, 0, 10, m_CRC颠倒);
                tx[10] = (byte)(crc % 256);
                tx[11] = (byte)(crc / 256);
                // The reply adds 2 bytes (its byte count and the reference type) to the usual 5.
                // For example, 6 records expect 19 bytes.
                if (this.SendData(tx, m_delay, num * 2 + 2 + 5, true, out msg) == false) return false;
                if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0] && tx[1] != 0x14)
                {
                    msg = "回复的不是本条指令.";
                    return false;
                }
                // The reply's byte count, less 2, must equal twice the requested count, so a reply
                // for another read is rejected.
                if (((m_Rx[2] - 2) / 2) != num)
                {
                    msg = "回复的不是本条指令.";
                    return false;
                }
                for (int j = 0; j < num; j++)
                {
                    // Record data starts at m_Rx[5], high byte first.
                    buff[j + i] = m_Rx[0 + 5 + j * 2];
                    buff[j + i] *= 256;
                    buff[j + i] += m_Rx[0 + 6 + j * 2];
                }
                i += num;
            } while (i < size);
            return true;

        }
        /// <summary>
        /// Writes the whole of buff as file records with function 0x15. The size argument is
        /// replaced by buff.Length, and the offset must not exceed 32767.
        /// </summary>
        public bool WriteFile(byte zhan, UInt16 page, UInt16 index, int size, ushort[] buff, out string msg)
        {
            size = buff.Length;
            if (index > 32767)
            {
                msg = "写入地址不能大于32767";
                return false;
            }
            // The frame is 10 header bytes, 2 bytes per word and 2 CRC bytes.
            byte[] tx = new byte[11 + size * 2 + 1];
            tx[0] = zhan;
            tx[1] = 0x15;
            // The length byte counts the 7 bytes from the reference type onward plus the data. For
            // example, 4 words give 15.
            tx[2] = (byte)(size * 2 + 7);
            tx[3] = 0x06;
            tx[4] = (byte)(page / 256);
            tx[5] = (byte)(page % 256);
            tx[6] = (byte)(index / 256);
            tx[7] = (byte)(index % 256);
            tx[8] = (byte)(size / 256);
            tx[9] = (byte)(size % 256);
            for (int i = 0; i < size; i++)
            {
                tx[10 + i * 2] = (byte)(buff[i] / 256);
                tx[11 + i * 2] = (byte)(buff[i] % 256);
            }
            // The CRC covers the 10 header bytes and the data, and is placed after them low byte
            // first.
            long crc = Basic.CRC16(tx, 0, 10 + size * 2, m_CRC颠倒);
            tx[10 + size * 2] = (byte)(crc % 256);
            tx[11 + size * 2] = (byte)(crc / 256);
            // On the first write the expected reply length is found by trial. 8 bytes are tried
            // first; if that fails, the same frame is sent again expecting 12. The length that
            // worked is remembered (1 for 8, 2 for 12) and used alone on later writes.
            if (m_历史新版本 == 0)
            {
                if (this.SendData(tx, m_delay, 8, true, out msg) == false)
                {
                    if (this.SendData(tx, m_delay, 12, true, out msg) == false) return false;
                    m_历史新版本 = 2;
                }
                else m_历史新版本 = 1;
            }
            else if (m_历史新版本 == 1)
            {
                if (this.SendData(tx, m_delay, 8, true, out msg) == false) return false;

            }
            else
            {
                if (this.SendData(tx, m_delay, 12, true, out msg) == false) return false;
            }
            if (tx[0] != 255 && tx[0] != 0 && tx[0] != m_Rx[0])
            {
                msg = "回复的不是本条指令.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Decodes the bytes as gb2312. The code-page provider is registered first, because gb2312
        /// is not a built-in encoding in .NET Core.
        /// </summary>
        public String GetEncoding(byte[] by)
        {
            //选择编码格式.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return System.Text.Encoding.GetEncoding("gb2312").GetString(by);
        }
    }
}
