/*
 * Controls an X-ray source over a serial port with an ASCII protocol and exposes its settings,
 * live readings and UI commands. Outgoing text goes through SendCommand in one of two ways. It can
 * block until a reply whose header prefixes the command, or it can join a queue that the
 * CommandProc thread drains one command at a time; SendData frames each command with ETX and a
 * checksum. The port's DataReceived handler appends incoming text to a shared buffer, and the
 * StatusProc thread splits it into frames, releases the waiting sender and stores the values.
 * Initialize must run first: it opens the port, starts both threads and a polling loop.
 */
using FENVOZO.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Controls;

namespace FENVOZO.XRaySource
{
    /// <summary>
    /// Settings reach the device through the Set methods or the validator, and readings leave
    /// through State. SetKV, SetMA, SetExpTime and SetExpInterscanTime each remember the last
    /// numeric value they sent and ignore a repeat.
    /// </summary>
    public class PPX160XRaySource : IXRaySource, INotifyPropertyChanged
    {
        #region 
        /// <summary>
        /// One entry of the reply table: a header and the fixed count of payload characters after
        /// it. StatusProc uses the pair to know where each frame ends.
        /// </summary>
        private class FeedBackHandler
        {
            private string m_Header;
            private int m_DataLen;

            public string Header { get => m_Header; set => m_Header = value; }
            public int DataLen { get => m_DataLen; set => m_DataLen = value; }
        }
        #endregion

        #region 静态变量
        /// <summary>
        /// Frame terminator that SendData appends after the command text and counts in its
        /// checksum. The parser also reserves two characters after each reply payload, for the
        /// terminator and the checksum.
        /// </summary>
        static readonly byte ETX = 0x03;

        /// <summary>
        /// Static, so every instance shares one port. Initialize does nothing while it is non-null,
        /// and a failed Initialize resets it to null so ReInitialize can try again.
        /// </summary>
        static SerialPort m_RS232 = null;
        #endregion

        #region 私有变量

        /// <summary>
        /// Port settings stored by Initialize before it opens the port, so ReInitialize can repeat
        /// them even after that open failed.
        /// </summary>
        private XRayInfo m_XInfo = null;

        /// <summary>
        /// The command the synchronous sender waits on. StatusProc sets m_CommandExecutedSync for
        /// any reply header this text starts with.
        /// </summary>
        private string CurrentCmdStrSync = "";
        /// <summary>
        /// Held by the synchronous caller, the poll loop or the UI, for its send and wait, so two
        /// callers never share the event and header above at once.
        /// </summary>
        private object m_SyncSendLocker = new object();
        /// <summary>
        /// Same role for the queue thread: the command CommandProc sent last, matched against reply
        /// headers to set m_CommandExecutedAsync.
        /// </summary>
        private string CurrentCmdStrASync = "";
        /// <summary>
        /// Pending asynchronous commands as strings. Enqueue uses the synchronized wrapper. The
        /// CommandProc dequeue and the clears in StartExp and StopExp also lock SyncRoot, so each
        /// count check and the step that follows it stay together.
        /// </summary>
        private Queue m_CommandQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// Reset before each synchronous write and set by StatusProc when a matching reply header
        /// appears. It is manual reset, so it stays signalled until the next send resets it.
        /// </summary>
        private ManualResetEvent m_CommandExecutedSync = new ManualResetEvent(false);
        /// <summary>
        /// Queue-thread counterpart of the event above. StartExp and StopExp also set it to release
        /// CommandProc from a pending wait.
        /// </summary>
        private ManualResetEvent m_CommandExecutedAsync = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset wake-up for CommandProc. Each Enqueue sets it, and one wake lets the thread
        /// drain everything queued up to that point.
        /// </summary>
        private AutoResetEvent m_CommandEnqueue = new AutoResetEvent(false);

        private bool m_IsAutoRefresh = false;

        /// <summary>
        /// 表头及数据长度
        /// </summary>
        private object lockerStr = new object();
        /// <summary>
        /// Raw received text. The serial event thread appends to it and StatusProc drains it; both
        /// hold lockerStr, so a read and its removal see the same content.
        /// </summary>
        private StringBuilder m_RecievedBuffer = new StringBuilder();
        /// <summary>
        /// Known reply headers with their payload lengths. Frame length is header + payload + 2:
        /// "SL" with 8 gives 12 characters, and "EC" with 0 gives 4, the shortest frame. That is
        /// why StatusProc waits for at least 4 characters.
        /// </summary>
        private FeedBackHandler[] m_AvailableFeedback = new FeedBackHandler[]
        {
            new FeedBackHandler(){Header = "FLK", DataLen = 3},
            new FeedBackHandler(){Header = "FLM", DataLen = 6},
            new FeedBackHandler(){Header = "FLW", DataLen = 6},
            new FeedBackHandler(){Header = "FLI", DataLen = 6},
            new FeedBackHandler(){Header = "FLF", DataLen = 1},
            new FeedBackHandler(){Header = "VP", DataLen = 3},
            new FeedBackHandler(){Header = "PA", DataLen = 6},
            new FeedBackHandler(){Header = "SL", DataLen = 8},
            new FeedBackHandler(){Header = "CO", DataLen = 2},
            new FeedBackHandler(){Header = "EC", DataLen = 0},
            new FeedBackHandler(){Header = "EL", DataLen = 3},
            new FeedBackHandler(){Header = "ER", DataLen = 3},
            new FeedBackHandler(){Header = "MSG", DataLen = 3},
            new FeedBackHandler(){Header = "ST", DataLen = 3},
            new FeedBackHandler(){Header = "XS", DataLen = 1},
            new FeedBackHandler(){Header = "ES", DataLen = 1},
            new FeedBackHandler(){Header = "OT", DataLen = 3},
        };

        /// <summary>
        /// Last values actually sent, which the Set methods use to skip repeats; -1 means nothing
        /// has been sent yet. Only the numeric branch of each setter records a value.
        /// </summary>
        private float m_LastSetExpTime = -1;
        private int m_LastSetExpInterScanTime = -1;
        private int m_LastSettingKV = -1;
        private float m_LastSetMA = -1;

        /// <summary>
        /// Holds the target KV, MA and times. Once Initialize subscribes, its property changes are
        /// routed to the Set methods. StatusProc seeds its targets from readback while they are
        /// still zero or below.
        /// </summary>
        private PPX160KVMAConstraintValidator m_KVMAConstraintValidator = new PPX160KVMAConstraintValidator();
        /// <summary>
        /// Live readings written by StatusProc and returned by State. It is the same object for the
        /// life of the instance.
        /// </summary>
        private PPX160XRaySourceState m_State = new PPX160XRaySourceState();
        private bool m_ExpStarted = false;
        #endregion

        #region 事件
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the WPF UI thread when an application exists. It calls
        /// directly if already on that thread, otherwise through Dispatcher.Invoke, which blocks
        /// the caller until the handlers finish. Without an application, handlers run on the
        /// caller's thread.
        /// </summary>
        private void OnPropertyChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                if (System.Windows.Application.Current != null)
                {
                    if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(pName));
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => {
                            PropertyChanged(this, new PropertyChangedEventArgs(pName));
                        }));
                    }
                }
                else
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(pName));
                }
            }
        }
        #endregion //事件

        #region 私有方法

        /// <summary>
        /// 启动队列处理线程
        /// </summary>
        private void StartCommandProc()
        {
            // Single consumer of m_CommandQueue. It sends queued commands in order with at most
            // one awaiting a reply, so asynchronous Set calls return at once while the port still
            // sees commands one by one.
            System.Threading.Thread th = new System.Threading.Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    // Sleeps until SendCommand enqueues. A command enqueued while the thread is
                    // draining is either taken in the current pass or leaves the event set, so the
                    // next WaitOne returns at once.
                    m_CommandEnqueue.WaitOne();

                    while (m_CommandQueue.Count > 0)
                    {
                        String cmd = string.Empty;
                        // Count is checked again under SyncRoot because StartExp or StopExp may
                        // clear the queue between the outer check and the dequeue. In that case
                        // cmd stays empty and nothing is sent.
                        lock (m_CommandQueue.SyncRoot)
                        {
                            if (m_CommandQueue.Count > 0)
                            {
                                cmd = m_CommandQueue.Dequeue() as string;
                            }
                        }

                        if (!string.IsNullOrEmpty(cmd))
                        {
                            // Reset before writing so that a signal left by an earlier command
                            // does not end this wait early.
                            m_CommandExecutedAsync.Reset();
                            if (SendData(cmd))
                            {
                                // Recorded after the write. StatusProc then sets the event for any
                                // reply header this text starts with, e.g. header "FLK" for
                                // command "FLK120".
                                CurrentCmdStrASync = cmd;
                                // Waits at most 2 s. On timeout the command is only logged and the
                                // loop moves on, so a lost reply delays the queue by 2 s but does
                                // not stall it.
                                if (!m_CommandExecutedAsync.WaitOne(2000))
                                {
                                    Console.WriteLine("Send command timeout:{0}", cmd);
                                }
                            }
                            else
                            {
                                Console.WriteLine("Send command failed:{0}", cmd);
                                // After a failed write the command is dropped, and the thread
                                // pauses 1 s before taking the next queued command.
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                }
            }));
            // Background thread, so it does not keep the process alive; once started it runs until
            // the process exits.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.Name = "CommandProc";
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// 外部调用该方法的线程执行时间受通信速率限制，因此当使用异步调用方式时应该添加指令到m_CommandQueue中。
        /// </summary>
        private void SendCommand(string data, bool wait = false)
        {
            // Synchronous path. It blocks the caller, after any other synchronous caller, for up to
            // 2 s on a reply whose header is a prefix of the command. On a timeout or a failed
            // write it only logs, and nothing is retried.
            if (wait)
            {
                // RefreshState polls through this same lock and sleeps outside it. A synchronous
                // Set or exposure command therefore waits at most for the poll's current query,
                // not the whole poll.
                lock (m_SyncSendLocker)
                {
                    m_CommandExecutedSync.Reset();
                    if (SendData(data))
                    {
                        // Set only after a successful write, for the header prefix check in
                        // StatusProc; e.g. command "XS1" is answered by header "XS".
                        CurrentCmdStrSync = data;
                        if (!m_CommandExecutedSync.WaitOne(2000))
                        {
                            Console.WriteLine("Send command timeout:{0}", data);
                            return;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Send command failed:{0}", data);
                        return;
                    }
                }
            }
            else
            {
                // The asynchronous path returns immediately. The queue keeps order, and
                // CommandProc sends each entry after the previous one is acknowledged or times
                // out.
                m_CommandQueue.Enqueue(data);
                m_CommandEnqueue.Set();
            }
        }

        /// <summary>
        /// 真正的数据通信
        /// </summary>
        private bool SendData(string data)
        {
            // Returns false without writing when Initialize has not opened the port or has failed.
            if (m_RS232 == null)
                return false;

            try
            {
                Console.WriteLine("SendData {0}", data);

                //添加指令结束符
                List<byte> buffer = System.Text.Encoding.ASCII.GetBytes(data).ToList();
                // The frame is the command bytes, then ETX, then one checksum byte: the low 8 bits
                // of the sum of every earlier byte, ETX included.
                buffer.Add(ETX);

                //添加和校验
                byte checksum = (byte)buffer.Sum(i => i);
                // Worked example for "FLK?": 0x46+0x4C+0x4B+0x3F+0x03 = 0x11F, and the byte cast
                // keeps 0x1F. The bytes written are therefore 46 4C 4B 3F 03 1F.
                buffer.Add(checksum);

                m_RS232.Write(buffer.ToArray(), 0, buffer.Count);
            }
            catch
            {
                // Any exception from encoding or writing counts as a failed send; both callers
                // then log it and move on.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 重新初始化
        /// </summary>
        public void ReInitialize()
        {
            // There is nothing to repeat until Initialize has been called once.
            if (m_XInfo == null)
                return;
            // Goes through Initialize, so it has no effect while the static port is still set.
            Initialize(m_XInfo.ComunicationPort, m_XInfo.BaudRate, (Parity)m_XInfo.Parity, m_XInfo.DataBits, (StopBits)m_XInfo.StopBits);
        }

        #endregion //私有方法

        #region PPX160XRaySource成员

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initialize(string com, int baudRate, Parity p, int dataBits, StopBits stopbits)
        {
            // Only a call made while the shared port is unset does anything. Later calls, from
            // this or any other instance, return at once.
            if (m_RS232 != null)
                return;

            m_XInfo = new XRayInfo()
            {
                ComunicationPort = com,
                BaudRate = baudRate,
                Parity = (int)p,
                DataBits = dataBits,
                StopBits = (int)stopbits
            };

            try
            {
                m_RS232 = new SerialPort(com, baudRate, p, dataBits, stopbits);

                // Null bytes from the device are dropped before they reach the receive buffer.
                m_RS232.DiscardNull = true;
                m_RS232.DtrEnable = true;
                m_RS232.RtsEnable = true;
                // Subscribed before Open so that data arriving right after opening is not missed.
                m_RS232.DataReceived += RS232_DataReceived;
                m_RS232.Open();

                //属性改变事件
                m_KVMAConstraintValidator.PropertyChanged += M_KVMAConstraintValidator_PropertyChanged;

                // The parser and queue threads start before polling begins, so the first poll
                // replies are parsed and queued commands have a consumer.
                StartStatusProc();
                StartCommandProc();

                // Starts the endless poll on a thread-pool thread. IsConnected is set only after
                // this line, so an exception above leaves it unchanged.
                AutoRefreshState(true);
                this.m_State.IsConnected = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Init XRay source controller failed:{0}", e);
                try
                {
                    // Close has its own try because the SerialPort constructor may have thrown and
                    // left m_RS232 null, or the port may never have opened.
                    m_RS232.Close();
                }
                catch { }
                m_RS232 = null;
            }
        }

        /// <summary>
        /// Passes validator changes to the device by property name and ignores other names.
        /// ToSetEXPTime is held in thousandths of the value SetExpTime takes: 250 becomes 0.25 and
        /// is sent as "FLW000250".
        /// </summary>
        private void M_KVMAConstraintValidator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ToSetKV")
            {
                SetKV(this.m_KVMAConstraintValidator.ToSetKV);
            }
            else if (e.PropertyName == "ToSetMA")
            {
                SetMA(this.m_KVMAConstraintValidator.ToSetMA);
            }
            else if (e.PropertyName == "ToSetEXPTime")
            {
                SetExpTime(this.m_KVMAConstraintValidator.ToSetEXPTime / 1000f);
            }
            else if (e.PropertyName == "ToSetInterExpTime")
            {
                SetExpInterscanTime(this.m_KVMAConstraintValidator.ToSetInterExpTime);
            }
        }

        /// <summary>
        /// 启动状态收集守护线程
        /// </summary>
        private void StartStatusProc()
        {
            System.Threading.Thread th = new System.Threading.Thread(new ThreadStart(() =>
            {
                // Holds text taken from the shared buffer but not yet consumed, including a
                // partial frame that is waiting for its tail.
                string remain = "";
                while (true)
                {
                    try
                    {
                        // Takes everything received so far and empties the buffer under the lock.
                        // The lock covers only the copy, and parsing runs without it.
                        lock (lockerStr)
                        {
                            string renew = m_RecievedBuffer.ToString();
                            m_RecievedBuffer.Remove(0, renew.Length);
                            remain = string.Format("{0}{1}", remain, renew);
                        }

                        // Below 4 characters not even the shortest frame ("EC" plus its two
                        // trailing characters) can be complete, so the thread sleeps 100 ms and
                        // polls again.
                        if (remain == null || remain.Length < 4)
                        {
                            System.Threading.Thread.Sleep(100);
                            continue;
                        }

                        while (true)
                        {
                            int index = -1;
                            FeedBackHandler af = null;

                            // Chooses the header that occurs first in the text. Only the bytes
                            // in front of it are discarded as leftover bytes.
                            foreach (var f in m_AvailableFeedback)
                            {
                                var idx = remain.IndexOf(f.Header);
                                // The strict < keeps the earlier table entry when two headers
                                // start at the same position.
                                if (idx >= 0 && (index < 0 || idx < index))
                                {
                                    index = idx;
                                    af = f;
                                }
                            }

                            // Text before the earliest header is cut so the frame starts at index
                            // 0. When no header is found nothing is cut, because a header may
                            // still be arriving in pieces.
                            if (index > 0)
                            {
                                remain = remain.Remove(0, index);
                            }

                            if (index < 0)
                            {
                                break;
                            }

                            //处理当前
                            if (CurrentCmdStrASync.StartsWith(af.Header))
                            {
                                // The waiting sender is released as soon as a matching header is
                                // seen, even before the whole frame is present. If the frame is
                                // still short, a later pass finds the same header and sets the
                                // event again without further effect. One reply can set both
                                // events when both pending commands start with its header.
                                m_CommandExecutedAsync.Set();
                            }
                            if (CurrentCmdStrSync.StartsWith(af.Header))
                            {
                                m_CommandExecutedSync.Set();
                            }

                            // Example: "VP" with 3 payload characters needs 2 + 3 + 2 = 7
                            // characters, "VP120" followed by the terminator and checksum. ASCII
                            // decoding gives one character per byte, so this also counts bytes.
                            int valid_len = af.Header.Length + af.DataLen + 2;//返回额外的ETX和校验

                            // Incomplete frame: stop here and keep it in remain until more text
                            // arrives.
                            if (remain.Length < valid_len)
                            {
                                break;
                            }

                            // Only the payload between the header and the trailing two characters
                            // is read. Those two are removed with the frame without being
                            // examined.
                            string sub = remain.Substring(0, valid_len);
                            Console.WriteLine("FeedBack to be handled:{0}", sub);
                            // Headers in the table without a case here (CO, EC, ER, ES) are still
                            // removed as whole frames, and they still release a waiting sender
                            // above.
                            switch (af.Header)
                            {
                                case "FLK":
                                    {
                                        // The FL readbacks seed a validator target only while it
                                        // is zero or below, so later readback does not overwrite a
                                        // target once it is set. If the validator raises
                                        // PropertyChanged for the new value, the handler above
                                        // passes it to a Set method, which queues it back to the
                                        // device.
                                        if (this.m_KVMAConstraintValidator.ToSetKV <= 0)
                                        {
                                            this.m_KVMAConstraintValidator.ToSetKV = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        }
                                        break;
                                    }
                                case "FLM":
                                    {
                                        if (this.m_KVMAConstraintValidator.ToSetMA <= 0)
                                        {
                                            // The payload is in hundredths: "FLM000150" gives 150
                                            // / 100 = 1.5, the same scaling SetMA uses when
                                            // sending.
                                            this.m_KVMAConstraintValidator.ToSetMA = int.Parse(sub.Substring(af.Header.Length, af.DataLen)) / 100f;
                                        }
                                        break;
                                    }
                                case "FLW":
                                    {
                                        if (this.m_KVMAConstraintValidator.ToSetEXPTime <= 0)
                                        {
                                            // Stored as received, in the thousandths that the
                                            // change handler divides by 1000.
                                            this.m_KVMAConstraintValidator.ToSetEXPTime = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        }
                                        break;
                                    }
                                case "FLI":
                                    {
                                        if (this.m_KVMAConstraintValidator.ToSetInterExpTime <= 0)
                                        {
                                            this.m_KVMAConstraintValidator.ToSetInterExpTime = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        }
                                        break;
                                    }
                                case "FLF":
                                    {
                                        // Stored as a plain number; the UI commands send modes 1,
                                        // 2 and 3 through SetExpMode.
                                        this.m_State.ExpMode = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        break;
                                    }
                                case "VP":
                                    {
                                        this.m_State.KV = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        break;
                                    }
                                case "PA":
                                    {
                                        this.m_State.MA = int.Parse(sub.Substring(af.Header.Length, af.DataLen)) / 100f;
                                        break;
                                    }
                                case "SL":
                                    {
                                        // The payload is 8 binary digits, and each of the low six
                                        // bits adds one message. Example: "00000101" is 5, so bits
                                        // 0x01 and 0x04 add the over-voltage and oil-temperature
                                        // texts. A payload of 0 gives an empty ErrorMsg, and bits
                                        // 0x40 and 0x80 add nothing.
                                        int err_sta = Convert.ToInt32(sub.Substring(af.Header.Length, af.DataLen), 2);
                                        StringBuilder sb = new StringBuilder();

                                        if ((err_sta & 0x01) > 0)
                                            sb.Append(" 阴极或阳极过压（A/K Over Voltage）。");

                                        if ((err_sta & 0x02) > 0)
                                            sb.Append(" 功率超限（Power Limit）。");

                                        if ((err_sta & 0x04) > 0)
                                            sb.Append(" 油温超限值（Over Oil Temperature）。");

                                        if ((err_sta & 0x08) > 0)
                                            sb.Append(" A/K mA 过流（Over Current）。");

                                        if ((err_sta & 0x10) > 0)
                                            sb.Append(" Arc。");

                                        if ((err_sta & 0x20) > 0)
                                            sb.Append(" Interlock Open。");

                                        this.m_State.ErrorMsg = sb.ToString();
                                        break;
                                    }
                                // EL and MSG both write WarningCode, so whichever arrives last is
                                // kept.
                                case "EL":
                                case "MSG":
                                    {
                                        this.m_State.WarningCode = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        break;
                                    }
                                case "ST":
                                    {
                                        // Codes not listed below clear Information, while
                                        // StateCode still keeps the raw number.
                                        int state_num = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        if (state_num == 1)
                                        {
                                            this.m_State.Information = "Initialization Phase";
                                        }
                                        else if (state_num == 2)
                                        {
                                            this.m_State.Information = "Standby Phase";
                                        }
                                        else if (state_num == 7)
                                        {
                                            this.m_State.Information = "Error Phase";
                                        }
                                        else if (state_num == 9)
                                        {
                                            this.m_State.Information = "Fluoro Continuous Exposure Phase";
                                        }
                                        else if (state_num == 10)
                                        {
                                            this.m_State.Information = "Fluoro Pulse Exposure Phase";
                                        }
                                        else if (state_num == 11)
                                        {
                                            this.m_State.Information = "Fluoro Boost Exposure Phase";
                                        }
                                        else
                                        {
                                            this.m_State.Information = "";
                                        }
                                        this.m_State.StateCode = state_num;

                                        break;
                                    }
                                case "XS":
                                    {
                                        // Any positive payload counts as on, e.g. "XS1"; "XS0" is
                                        // off.
                                        this.m_State.XRayOn = int.Parse(sub.Substring(af.Header.Length, af.DataLen)) > 0;
                                        break;
                                    }
                                case "OT":
                                    {
                                        this.m_State.OilTemperature = int.Parse(sub.Substring(af.Header.Length, af.DataLen));
                                        break;
                                    }
                            }
                            // Drops the handled frame and loops to look for the next header in
                            // what is left.
                            remain = remain.Remove(0, valid_len);
                        }
                    }
                    catch (Exception)
                    {
                        // A parse exception, such as a non-digit payload reaching int.Parse, lands
                        // here. The text is logged and the thread sleeps 100 ms before its next
                        // pass, so the thread itself never ends.
                        if (remain != null)
                            Console.WriteLine(remain);
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }));
            // Background thread that runs until the process exits.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.IsBackground = true;
            th.Name = "StatusProc";
            th.Start();
        }

        /// <summary>
        /// 给数据缓冲队列添加数据
        /// </summary>
        private void RS232_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the SerialPort event thread. It reads only the bytes reported as available
            // at this moment; later bytes raise the event again.
            SerialPort p = sender as SerialPort;

            byte[] recievedData = new byte[p.BytesToRead];
            p.Read(recievedData, 0, recievedData.Length);

            // ASCII decoding maps each byte to one character, and bytes above 0x7F, which a
            // checksum may be, become '?'. Frame lengths therefore still match byte counts.
            string str = System.Text.Encoding.ASCII.GetString(recievedData);

            lock (lockerStr)
            {
                // Only the append is locked; parsing happens later on the StatusProc thread.
                m_RecievedBuffer.Append(str);
            }
        }

        /// <summary>
        /// When on is true, starts an endless poll on a thread-pool thread; each cycle is one
        /// RefreshState plus 100 ms.
        /// </summary>
        private void AutoRefreshState(bool on)
        {
            m_IsAutoRefresh = on;

            if (on)
            {
                // One RefreshState sleeps 9 × 100 ms = 900 ms on top of the reply waits. With the
                // extra 100 ms below, a cycle takes at least about 1 s, and about 19 s when every
                // query times out at 2 s.
                System.Threading.ThreadPool.QueueUserWorkItem((o) =>
                {
                    while (true)
                    {
                        //定时刷新状态，会不停的发送命令到放射源。
                        this.RefreshState();
                        System.Threading.Thread.Sleep(100);
                    }
                });
            }
        }

        /// <summary>
        /// Sends nine queries one after another, each synchronously, so every reply is parsed or
        /// timed out before the next query goes out. The replies update m_State, and also the
        /// validator targets while those are still unset.
        /// </summary>
        public void RefreshState()
        {
            if (m_RS232 == null)
                return;

            SendCommand("FLK?", wait: true);
            // The pause runs outside m_SyncSendLocker, which lets other synchronous callers send
            // between queries.
            System.Threading.Thread.Sleep(100);
            SendCommand("FLM?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("FLI?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("FLF?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("FLW?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("VP?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("PA?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("XS?", wait: true);
            System.Threading.Thread.Sleep(100);
            SendCommand("OT?", wait: true);
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// time_second is sent in thousandths with at least six digits: 1.5 gives 1500 and
        /// "FLW001500", which is queued. Negative values send "FLW-" and values above 65534 send
        /// "FLW+", both synchronously.
        /// </summary>
        public void SetExpTime(float time_second)
        {
            // Values within 0.0001 of the last numeric send are ignored. Because the start value
            // is -1, a first call with exactly -1 is also ignored.
            if (Math.Abs(m_LastSetExpTime - time_second) < 0.0001)
                return;

            if (time_second < 0)
            {
                SendCommand(string.Format("FLW-"), wait: true);
            }
            else if (time_second > 65534)
            {
                SendCommand(string.Format("FLW+"), wait: true);
            }
            else
            {
                // The int cast drops any fraction of a thousandth, e.g. 1.2345 gives 1234.
                SendCommand(string.Format("FLW{0:d6}", (int)(time_second * 1000)));
                m_LastSetExpTime = time_second;
            }
        }

        /// <summary>
        /// Sent unscaled with at least six digits, e.g. 500 gives "FLI000500", queued. Below 0
        /// sends "FLI-" and int.MaxValue sends "FLI+", both synchronously. Only the numeric form is
        /// remembered, and a first call with -1 matches the start value and is ignored.
        /// </summary>
        public void SetExpInterscanTime(int time_microsecond)
        {
            if (m_LastSetExpInterScanTime == time_microsecond)
                return;

            if (time_microsecond < 0)
            {
                SendCommand(string.Format("FLI-"), wait: true);
            }
            else if (time_microsecond == int.MaxValue)
            {
                SendCommand(string.Format("FLI+"), wait: true);
            }
            else
            {
                SendCommand(string.Format("FLI{0:d6}", time_microsecond));
                m_LastSetExpInterScanTime = time_microsecond;
            }
        }

        /// <summary>
        /// No repeat check: every call sends "FLF" plus the mode synchronously, e.g. 2 gives
        /// "FLF2".
        /// </summary>
        public void SetExpMode(int mode)
        {
            SendCommand(string.Format("FLF{0:d1}", mode), wait: true);
        }

        public void SetFocusSize(int size)
        {
        }

        /// <summary>
        /// Negative values send "FLK-" and int.MaxValue sends "FLK+", both synchronously. Any other
        /// value is sent with three digits once the validator accepts it, e.g. 80 gives "FLK080",
        /// queued. A value equal to the last numeric send is skipped.
        /// </summary>
        public void SetKV(int kv)
        {
            if (m_LastSettingKV == kv)
                return;

            //kv:kilovoltage

            if (kv < 0)
            {
                SendCommand(string.Format("FLK-"), wait: true);
            }
            else if (kv == int.MaxValue)
            {
                SendCommand(string.Format("FLK+"), wait: true);
            }
            else
            {
                // A rejected value is only logged and not recorded, so the same value is checked
                // again on the next call.
                if (m_KVMAConstraintValidator.VerifyKV(kv))
                {
                    SendCommand(string.Format("FLK{0:d3}", kv));
                    m_LastSettingKV = kv;
                }
                else
                {
                    Console.WriteLine("KV is out of range.");
                }
            }
        }

        /// <summary>
        /// MA is sent in hundredths with at least six digits: 1.25 gives 125 and "FLM000125",
        /// queued. Negative values send "FLM-" and values above 65534 send "FLM+", both
        /// synchronously.
        /// </summary>
        public void SetMA(float ma)
        {
            if (Math.Abs(ma - m_LastSetMA) < 0.0001)
                return;

            if (ma < 0)
            {
                SendCommand(string.Format("FLM-"), wait: true);
            }
            else if (ma > 65534)
            {
                SendCommand(string.Format("FLM+"), wait: true);
            }
            else
            {
                //确保先预设管电压
                if (m_LastSettingKV < 0)
                {
                    // When no KV has been sent yet, the last reported KV is copied into
                    // m_LastSettingKV. A later SetKV with that same value is then treated as a
                    // repeat and not sent.
                    m_LastSettingKV = this.m_State.KV;
                }

                // A rejected value is only logged, leaving m_LastSetMA unchanged.
                if (m_KVMAConstraintValidator.VerifyMA(ma))
                {
                    SendCommand(string.Format("FLM{0:d6}", (int)(ma * 100)));
                    m_LastSetMA = ma;
                }
                else
                {
                    Console.WriteLine("MA is out of range.");
                }
            }
        }

        /// <summary>
        /// First discards every queued setting, so those commands are never sent. It then releases
        /// the queue thread's pending wait, and only after that sends "XS1" synchronously.
        /// </summary>
        public void StartExp()
        {
            m_ExpStarted = true;

            //清除历史预设的射线源指令，确保不要立即曝光
            lock (m_CommandQueue.SyncRoot)
            {
                this.m_CommandQueue.Clear();
            }

            //即使没有指令在异步队列中等待执行。
            this.m_CommandExecutedAsync.Set();

            // Synchronous, so the caller returns after the "XS" reply header or after the 2 s
            // timeout.
            SendCommand(string.Format("XS{0:d1}", 1), wait: true);//开启
        }

        /// <summary>
        /// Mirror of StartExp with "XS0"; m_ExpStarted is cleared only after the send returns.
        /// </summary>
        public void StopExp()
        {
            //清除历史预设的射线源指令，确保不要继续持续曝光
            lock (m_CommandQueue.SyncRoot)
            {
                this.m_CommandQueue.Clear();
            }

            //即使没有指令在异步队列中等待执行。
            this.m_CommandExecutedAsync.Set();

            SendCommand(string.Format("XS{0:d1}", 0), wait: true);//关闭

            m_ExpStarted = false;
        }

        public void TubeConditionTime(int minutes)
        {
            // minutes is formatted with at least two digits, e.g. 5 gives "CO05". The "CO" reply
            // releases the wait, but its payload is not stored.
            SendCommand(string.Format("CO{0:d2}", minutes), wait: true);
        }

        /// <summary>
        /// Sent synchronously as "ER008". The "ER" reply only releases the wait, since StatusProc
        /// stores nothing for it.
        /// </summary>
        public void ResetError()
        {
            //清除故障
            SendCommand(string.Format("ER{0:d3}", 8), wait: true);
        }

        /// <summary>
        /// Exposes the same validator whose changes this class turns into commands, so the UI can
        /// set targets through it.
        /// </summary>
        public IKVMAConstraintValidator KVMAConstraintValidator { get => m_KVMAConstraintValidator; }

        public string Model
        {
            get { return "PPX160"; }
        }

        /// <summary>
        /// Returns the live object that StatusProc writes to, so readers see its updates as they
        /// happen.
        /// </summary>
        public IXRaySourceState State
        {
            get
            {
                return this.m_State;
            }
        }

        /// <summary>
        /// Holds the commands created so far by their getters. HelpCommand walks this list, so help
        /// mode reaches only commands already requested.
        /// </summary>
        private List<IUICommand> m_CommandList = new List<IUICommand>();

        #endregion

        #region Commands
        private IUICommand m_InitCommand;
        private IUICommand m_ConfigCommand;
        private IUICommand m_RecordCommand;
        private IUICommand m_ToolsCommand;
        private IUICommand m_HelpCommand;
        private IUICommand m_UpCommand;
        private IUICommand m_DownCommand;
        private IUICommand m_PulseCommand;
        private IUICommand m_AdhereCommand;
        private IUICommand m_TrainingCommand;
        private IUICommand m_ExposureCommand;
        private IUICommand m_AMonthCommand;
        private IUICommand m_ThreeMonthCommand;
        private IUICommand m_AYearCommand;
        private IUICommand m_StopProvidingCommand;
        private IUICommand m_RefreshCommand;

        /// <summary>
        /// Each command property builds its command on first read and adds it to m_CommandList;
        /// later reads return the same object.
        /// </summary>
        public IUICommand InitCommand
        {
            get
            {
                if (m_InitCommand == null)
                {
                    m_InitCommand = new GeneralCommand(
                        (o) =>
                        {
                            this.ReInitialize();
                        },
                        (o) =>
                        {
                            // Enabled only while not connected, the opposite of the other
                            // commands, which require a connection.
                            return !this.State.IsConnected;
                        })
                    {
                        Name = "Connect",
                        HelpText = "Connect XRay source",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Connection.png"
                    };
                    m_CommandList.Add(m_InitCommand);
                }
                return m_InitCommand;
            }
        }

        public IUICommand ConfigCommand
        {
            get
            {
                if (m_ConfigCommand == null)
                {
                    m_ConfigCommand = new GeneralCommand(
                        (o) =>
                        {
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Config",
                        HelpText = "Configrations of XRay source info.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Config.png"
                    };
                    m_CommandList.Add(m_ConfigCommand);
                }
                return m_ConfigCommand;
            }
        }

        public IUICommand RecordCommand
        {
            get
            {
                if (m_RecordCommand == null)
                {
                    m_RecordCommand = new GeneralCommand(
                        (o) =>
                        {
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Record",
                        HelpText = "Record",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Record.png"
                    };
                    m_CommandList.Add(m_RecordCommand);
                }
                return m_RecordCommand;
            }
        }

        public IUICommand ToolsCommand
        {
            get
            {
                if (m_ToolsCommand == null)
                {
                    m_ToolsCommand = new GeneralCommand(
                        (o) =>
                        {
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Tools",
                        HelpText = "Tools",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Tools.png"
                    };
                    m_CommandList.Add(m_ToolsCommand);
                }
                return m_ToolsCommand;
            }
        }

        public IUICommand HelpCommand
        {
            get
            {
                if (m_HelpCommand == null)
                {
                    // Not added to m_CommandList, so toggling help mode does not change its own
                    // InHelpMode.
                    m_HelpCommand = new CheckableCommand(
                        (o) =>
                        {
                            bool helpMode = (o as ICheckable).Checked;

                            // Applies the checked state to every command in the list at the moment
                            // of the toggle.
                            foreach (var command in m_CommandList)
                            {
                                (command as IHelpTextSupported).InHelpMode = helpMode;
                            }
                        },
                        (o) =>
                        {
                            return true;
                        })
                    {
                        Name = "Help",
                        HelpText = "Help",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Held.png"
                    };
                }
                return m_HelpCommand;
            }
        }

        public IUICommand UpCommand
        {
            get
            {
                if (m_UpCommand == null)
                {
                    m_UpCommand = new GeneralCommand(
                        (o) =>
                        {
                            try
                            {
                                // Expects a TextBox whose Tag is "step,min,max". For anything
                                // else, or on any parse exception, the text stays unchanged
                                // because the exception is swallowed.
                                TextBox tb = (o as TextBox);
                                if (tb != null)
                                {
                                    float val = float.Parse(tb.Text);
                                    var dparam = tb.Tag.ToString().Split(',').Select(p => float.Parse(p)).ToArray();
                                    float step = dparam[0];
                                    float min = dparam[1];
                                    float max = dparam[2];
                                    // Example: Text "9.8" with Tag "0.5,0,10" gives 10.3, which is
                                    // clamped to 10.
                                    val += step;
                                    if (val > max)
                                    {
                                        val = max;
                                    }
                                    else if (val < min)
                                    {
                                        val = min;
                                    }
                                    tb.Text = val.ToString();
                                }

                            }
                            catch { }
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Up",
                        HelpText = "Add some value to the parameter.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/上.png"
                    };
                    m_CommandList.Add(m_UpCommand);
                }
                return m_UpCommand;
            }
        }

        public IUICommand DownCommand
        {
            get
            {
                if (m_DownCommand == null)
                {
                    m_DownCommand = new GeneralCommand(
                        (o) =>
                        {
                            try
                            {
                                TextBox tb = (o as TextBox);
                                if (tb != null)
                                {
                                    float val = float.Parse(tb.Text);
                                    var dparam = tb.Tag.ToString().Split(',').Select(p => float.Parse(p)).ToArray();
                                    float step = dparam[0];
                                    float min = dparam[1];
                                    float max = dparam[2];
                                    // Example: Text "0.2" with Tag "0.5,0,10" gives -0.3, which is
                                    // clamped to 0.
                                    val -= step;
                                    if (val > max)
                                    {
                                        val = max;
                                    }
                                    else if (val < min)
                                    {
                                        val = min;
                                    }
                                    tb.Text = val.ToString();
                                }

                            }
                            catch { }
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Down",
                        HelpText = "Substract some value from the parameter.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/下.png"
                    };
                    m_CommandList.Add(m_DownCommand);
                }
                return m_DownCommand;
            }
        }

        public IUICommand PulseCommand
        {
            get
            {
                if (m_PulseCommand == null)
                {
                    m_PulseCommand = new GeneralCommand(
                        (o) =>
                        {
                            // The three mode commands differ only in the number passed: Pulse 2,
                            // Adhere 1, Training 3.
                            this.SetExpMode(2);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Pulse",
                        HelpText = "Pulse",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Pulse.png"
                    };
                    m_CommandList.Add(m_PulseCommand);
                }
                return m_PulseCommand;
            }
        }

        public IUICommand AdhereCommand
        {
            get
            {
                if (m_AdhereCommand == null)
                {
                    m_AdhereCommand = new GeneralCommand(
                        (o) =>
                        {
                            this.SetExpMode(1);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Adhere",
                        HelpText = "Adhere",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Adhere.png"
                    };
                    m_CommandList.Add(m_AdhereCommand);
                }
                return m_AdhereCommand;
            }
        }

        public IUICommand TrainingCommand
        {
            get
            {
                if (m_TrainingCommand == null)
                {
                    m_TrainingCommand = new GeneralCommand(
                        (o) =>
                        {
                            this.SetExpMode(3);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Training",
                        HelpText = "Training",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Training.png"
                    };
                    m_CommandList.Add(m_TrainingCommand);
                }
                return m_TrainingCommand;
            }
        }

        public IUICommand ExposureCommand
        {
            get
            {
                if (m_ExposureCommand == null)
                {
                    m_ExposureCommand = new GeneralCommand(
                        (o) =>
                        {
                            // Starts exposure synchronously; the matching stop is
                            // StopProvidingCommand.
                            this.StartExp();
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Exposure",
                        HelpText = "Exposure",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/Exposure.png"
                    };
                    m_CommandList.Add(m_ExposureCommand);
                }
                return m_ExposureCommand;
            }
        }

        public IUICommand AMonthCommand
        {
            get
            {
                if (m_AMonthCommand == null)
                {
                    m_AMonthCommand = new GeneralCommand(
                        (o) =>
                        {
                            // The three conditioning commands pass 5, 10 and 15, sent as "CO05",
                            // "CO10" and "CO15".
                            this.TubeConditionTime(5);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Amonth",
                        HelpText = "Set training time for a month.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/A month.png"
                    };
                    m_CommandList.Add(m_AMonthCommand);
                }
                return m_AMonthCommand;
            }
        }

        public IUICommand ThreeMonthCommand
        {
            get
            {
                if (m_ThreeMonthCommand == null)
                {
                    m_ThreeMonthCommand = new GeneralCommand(
                        (o) =>
                        {
                            this.TubeConditionTime(10);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "ThreeMonth",
                        HelpText = "Set training time for three months..",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/3 months.png"
                    };
                    m_CommandList.Add(m_ThreeMonthCommand);
                }
                return m_ThreeMonthCommand;
            }
        }

        public IUICommand AYearCommand
        {
            get
            {
                if (m_AYearCommand == null)
                {
                    m_AYearCommand = new GeneralCommand(
                        (o) =>
                        {
                            this.TubeConditionTime(15);
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Ayear",
                        HelpText = "Set training time for a year.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/A year.png"
                    };
                    m_CommandList.Add(m_AYearCommand);
                }
                return m_AYearCommand;
            }
        }

        public IUICommand StopProvidingCommand
        {
            get
            {
                if (m_StopProvidingCommand == null)
                {
                    m_StopProvidingCommand = new GeneralCommand(
                        (o) =>
                        {
                            // Clears the queue and sends "XS0" through StopExp, waiting for its
                            // reply or the timeout.
                            this.StopExp();
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Stop",
                        HelpText = "Stop providing.",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/StopProviding.png"
                    };
                    m_CommandList.Add(m_StopProvidingCommand);
                }
                return m_StopProvidingCommand;
            }
        }

        public IUICommand RefreshCommand
        {
            get
            {
                if (m_RefreshCommand == null)
                {
                    m_RefreshCommand = new GeneralCommand(
                        (o) =>
                        {
                            // Runs a full nine-query poll inside the Execute call, taking at least
                            // 900 ms.
                            this.RefreshState();
                        },
                        (o) =>
                        {
                            return this.State.IsConnected;
                        })
                    {
                        Name = "Refresh",
                        HelpText = "Refresh",
                        DisplayImageUrl = "pack://application:,,,/BasicControlLib;Component/Images/刷新.png"
                    };
                    m_CommandList.Add(m_RefreshCommand);
                }
                return m_RefreshCommand;
            }
        }
        #endregion
    }
}
