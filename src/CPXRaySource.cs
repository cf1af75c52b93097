/*
 * Drives an X-ray source controller over a serial port using an ASCII command-and-reply protocol,
 * and copies each reply into a state object that raises change events. Every command goes out as a
 * #NEWOP line followed by the command itself. A command is either queued for a background drain
 * thread or sent on the caller's thread under a shared lock. The serial receive handler completes
 * each step by setting a shared signal when a reply's prefix matches the last text written.
 * Initialize must succeed first: it opens the port, asks for the model to pick a kV/mA validator,
 * then starts a once-a-second polling loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace FENVOZO.XRaySource
{
    public class CPXRaySource : IXRaySource, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so the open port is shared by every instance; Initialize returns at once while
        /// it is set, and it goes back to null when opening or the model query fails.
        /// </summary>
        private static System.IO.Ports.SerialPort m_RS232;
        /// <summary>
        /// Set by the receive handler once a !TYPE reply has chosen a validator; Initialize waits
        /// on it for up to 5 s.
        /// </summary>
        private AutoResetEvent m_ModelQuerySignal = new AutoResetEvent(false);
        /// <summary>
        /// Read by the polling loop on each pass; clearing it ends the loop within about a second.
        /// </summary>
        private bool m_IsAutoRefresh = false;

        /// <summary>
        /// Commands waiting for the drain thread. Dequeue and Clear still lock SyncRoot, so a check
        /// of Count and the change that follows it happen together.
        /// </summary>
        private Queue m_CommandQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// Set by the receive handler when a reply matches CurrentCmdStr; each sender waits on it
        /// up to 2 s per line. It is auto-reset, so one set releases one wait.
        /// </summary>
        private AutoResetEvent m_CommandExecuted = new AutoResetEvent(false);
        /// <summary>
        /// Wakes the drain thread after an enqueue; several enqueues before it wakes collapse into
        /// one signal, which is why the loop drains until empty.
        /// </summary>
        private AutoResetEvent m_CommandEnqueue = new AutoResetEvent(false);
        /// <summary>
        /// Held by whoever has a command on the line, the drain thread or a waited send, so the
        /// two never write the port or share CurrentCmdStr at once.
        /// </summary>
        private object m_SendLocker = new object();
        private Thread m_CommandProc = null;
        /// <summary>
        /// Collects reply fragments until a line end arrives; a fragment starting with '!' discards
        /// anything partial and starts a new reply.
        /// </summary>
        private string m_RecievedBuffer = string.Empty;
        /// <summary>
        /// Last text written by SendData, #NEWOP included; the receive handler only completes a
        /// wait when the reply's prefix matches this.
        /// </summary>
        private string CurrentCmdStr;

        /// <summary>
        /// Order matters: the drain thread and the receive handler must be running before the model
        /// query, since both the query's completion and the validator come from the !TYPE reply.
        /// The query itself blocks up to 4 s, then the model signal gets up to 5 s more. On timeout
        /// or any exception the port is closed and nulled, IsConnected stays false, and a later
        /// call can try again.
        /// </summary>
        public void Initialize(string com, int baudRate, System.IO.Ports.Parity p, int dataBits, System.IO.Ports.StopBits stopbits)
        {
            if (m_RS232 != null)
            {
                return;
            }
            try
            {
                m_RS232 = new System.IO.Ports.SerialPort(com, baudRate, p, dataBits, stopbits);
                m_RS232.DiscardNull = true;
                m_RS232.DtrEnable = true;
                m_RS232.RtsEnable = true;
                m_RS232.Open();
                StartCommandProc();
                m_RS232.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(RS232_DataReceived);
                QueryModelAndTriggerInitValidator();
                if (!m_ModelQuerySignal.WaitOne(5000))
                {
                    Console.WriteLine("Init XRay source controller time out");
                    try
                    {
                        m_RS232.Close();
                    }
                    catch { }
                    m_RS232 = null;
                    return;
                }
                // Polling starts only after the model is known, so every reply parsed later has a
                // validator to seed.
                AutoRefreshState(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Init XRay source controller failed:{0}", ex);
                try
                {
                    m_RS232.Close();
                }
                catch { }
                m_RS232 = null;
                return;
            }
            // Reached only on success; both failure paths return before it.
            m_State.IsConnected = true;
        }

        /// <summary>
        /// Turning on starts a pool thread that queues a RefreshState round every second, once the
        /// last round has drained, until the flag is set back to false.
        /// </summary>
        private void AutoRefreshState(bool on)
        {
            m_IsAutoRefresh = on;
            if (on)
            {
                // Sent with wait here, so #CSTOFF is on the line before the first polling round;
                // turning off only queues it.
                SendCommand("#CSTOFF\r", true);
                System.Threading.ThreadPool.QueueUserWorkItem((o) =>
                    {
                        while (m_IsAutoRefresh)
                        {
                            // A new round of queries is added only when the last one has fully
                            // drained, so a slow or silent controller does not pile up queries.
                            if (m_CommandQueue.Count == 0)
                            {
                                RefreshState();
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    });
            }
            else
            {
                SendCommand("#CSTOFF\r", false);
            }
        }

        /// <summary>
        /// Sent with wait on the caller's thread; the receive handler parses the reply and sets
        /// both the completion and the model signal.
        /// </summary>
        private void QueryModelAndTriggerInitValidator()
        {
            SendCommand("?TYPE\r", true);
        }

        /// <summary>
        /// The loop wakes on each enqueue signal and empties the queue, so several commands queued
        /// between signals still all go out in order. One background thread per instance, however
        /// often Initialize is tried.
        /// </summary>
        private void StartCommandProc()
        {
            if (m_CommandProc != null)
            {
                return;
            }
            Thread th = new Thread(() =>
            {
                while (true)
                {
                    m_CommandEnqueue.WaitOne();
                    while (m_CommandQueue.Count > 0)
                    {
                        // The lock spans #NEWOP and the command, so a waited SendCommand cannot
                        // slip its own lines in between them.
                        lock (m_SendLocker)
                        {
                            if (SendData("#NEWOP\n"))
                            {
                                if (!m_CommandExecuted.WaitOne(2000))
                                {
                                    Console.WriteLine("Send command timeout:{0}", "#NEWOP\n");
                                }
                            }
                            else
                            {
                                Console.WriteLine("Send command failed:{0}", "#NEWOP\n");
                            }
                            string cmd = string.Empty;
                            // Count is checked again under SyncRoot because StartExp or StopExp
                            // may have cleared the queue since the loop test; cmd then stays empty
                            // and only #NEWOP has gone out.
                            lock (m_CommandQueue.SyncRoot)
                            {
                                if (m_CommandQueue.Count > 0)
                                {
                                    cmd = m_CommandQueue.Dequeue() as string;
                                }
                            }
                            if (!string.IsNullOrEmpty(cmd))
                            {
                                if (SendData(cmd))
                                {
                                    if (!m_CommandExecuted.WaitOne(2000))
                                    {
                                        Console.WriteLine("Send command timeout:{0}", cmd);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Send command failed:{0}", cmd);
                                    // After a failed write, pauses 1 s before the next command, so
                                    // a closed or missing port is not written in a tight loop.
                                    Thread.Sleep(1000);
                                }

                            }
                        }
                    }
                }
            });
            th.Name = "CommandProc";
            th.IsBackground = true;
            th.Start();
            m_CommandProc = th;
        }

        /// <summary>
        /// Null until a !TYPE reply arrives; chosen by whether that reply contains 160.
        /// </summary>
        private IKVMAConstraintValidator m_KVMAConstraintValidator = null;

        /// <summary>
        /// True from StartExp until StopExp, and also copied from the X-ray-on bit of each !SW
        /// reply; while it is true, polling skips the kV, mA and time queries.
        /// </summary>
        private bool m_ExpStarted = false;
        /// <summary>
        /// Runs on the serial port's event thread. Bytes are read as ASCII and gathered until the
        /// buffer ends in CR or LF; then the reply is dispatched by its case-insensitive prefix and
        /// its fields are parsed at fixed offsets. The shared completion is set only when
        /// CurrentCmdStr starts with the matching command. Parse failures are swallowed, so a
        /// malformed reply changes no state but can still complete the wait.
        /// </summary>
        private void RS232_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            System.IO.Ports.SerialPort port = sender as System.IO.Ports.SerialPort;
            byte[] data = new byte[port.BytesToRead];
            port.Read(data, 0, data.Length);
            string str = Encoding.ASCII.GetString(data);
            if (str.StartsWith("!"))
            {
                m_RecievedBuffer = str;
            }
            else
            {
                m_RecievedBuffer += str;
            }
            if (!m_RecievedBuffer.EndsWith("\r") && !m_RecievedBuffer.EndsWith("\n"))
            {
                return;
            }
            Console.WriteLine("RS232_DataReceived:{0}", m_RecievedBuffer);
            str = m_RecievedBuffer;
            // Emptied once handled, so a line-end arriving on its own does not handle it again.
            m_RecievedBuffer = string.Empty;
            if (str.ToUpperInvariant().StartsWith("!TYPE"))
            {
                try
                {
                    // Takes characters 6 to 11, past the five-character prefix and one more; a
                    // reply shorter than 12 characters throws, so no validator is chosen and the
                    // model signal stays unset.
                    m_Model = str.Substring(6, 6);
                    if (str.Contains("160"))
                    {
                        m_KVMAConstraintValidator = new CP_160B_Validator();
                    }
                    else
                    {
                        m_KVMAConstraintValidator = new CP_120B_Validator();
                    }
                    m_ModelQuerySignal.Set();
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?TYPE"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!NEWOP"))
            {
                if (CurrentCmdStr.StartsWith("#NEWOP"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!SW"))
            {
                try
                {
                    // Four hex digits after !SW; for example !SW0009 gives 9, and 9 & 0x08 is 8,
                    // so XRayOn becomes true.
                    m_State.StateCode = Convert.ToInt32(str.Substring(3, 4), 16);
                    m_State.XRayOn = (m_State.StateCode & 0x08) == 0x08;
                    m_ExpStarted = m_State.XRayOn;
                }
                catch { }
                // A status reply also completes #START, so a start answered with status still
                // releases its wait.
                if (CurrentCmdStr.StartsWith("?GS") || CurrentCmdStr.StartsWith("#START"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!EW"))
            {
                try
                {
                    m_State.ErrorCode = Convert.ToInt32(str.Substring(3, 4), 16);
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?GE"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!AB"))
            {
                try
                {
                    m_State.WarningCode = Convert.ToInt32(str.Substring(3, 4), 16);
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?GA"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!KV"))
            {
                try
                {
                    // Three decimal digits, e.g. !KV090 gives 90. A negative ToSetKV marks a
                    // validator not yet seeded, so only the first reading copies the controller's
                    // kV into it; later readings leave a chosen value alone.
                    m_State.KV = int.Parse(str.Substring(3, 3));
                    if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetKV < 0
                        && m_KVMAConstraintValidator.ToSetKV != m_State.KV)
                    {
                        m_KVMAConstraintValidator.ToSetKV = m_State.KV;
                    }
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?KV") || CurrentCmdStr.StartsWith("#KV"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!MA"))
            {
                try
                {
                    // Four digits in thousandths: !MA0500 gives 500 / 1000 = 0.5, the inverse of
                    // the format used in SetMA. ToSetMA is seeded the same way as kV.
                    m_State.MA = int.Parse(str.Substring(3, 4)) / 1000f;
                    if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetMA < 0
                        && m_KVMAConstraintValidator.ToSetMA != m_State.MA)
                    {
                        m_KVMAConstraintValidator.ToSetMA = m_State.MA;
                    }
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?MA") || CurrentCmdStr.StartsWith("#MA"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!TI"))
            {
                try
                {
                    // Three digits taken as seconds, e.g. !TI010 gives 10; the validator is seeded
                    // with the value truncated to an int.
                    m_State.ExpTime = float.Parse(str.Substring(3, 3));
                    if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetEXPTime < 0
                        && m_KVMAConstraintValidator.ToSetEXPTime != (int)m_State.ExpTime)
                    {
                        m_KVMAConstraintValidator.ToSetEXPTime = (int)m_State.ExpTime;
                    }
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?TI") || CurrentCmdStr.StartsWith("#TI"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!MVB"))
            {
                try
                {
                    // Two digits after the four-character prefix, so !MVB24 gives 24.
                    m_State.BatteryV = int.Parse(str.Substring(4, 2));
                }
                catch { }
                if (CurrentCmdStr.StartsWith("?MVB"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!START") || str.ToUpperInvariant().StartsWith("!PRECH"))
            {
                if (CurrentCmdStr.StartsWith("#START"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!STOP"))
            {
                if (CurrentCmdStr.StartsWith("#STOP"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!CSTOFF"))
            {
                if (CurrentCmdStr.StartsWith("#CSTOFF"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else if (str.ToUpperInvariant().StartsWith("!CSTON"))
            {
                if (CurrentCmdStr.StartsWith("#CSTON"))
                {
                    m_CommandExecuted.Set();
                }
            }
            else
            {
                Console.WriteLine("Unkonwn response....");
            }
        }

        /// <summary>
        /// With wait, the send runs on the caller's thread and blocks up to 4 s in total, after any
        /// command the drain thread has on the line; without it, the command is only queued and
        /// returns at once.
        /// </summary>
        private void SendCommand(string data, bool wait = false)
        {
            if (wait)
            {
                lock (m_SendLocker)
                {
                    // A completion left from an earlier command must not release this wait.
                    m_CommandExecuted.Reset();
                    if (SendData("#NEWOP\n"))
                    {
                        if (!m_CommandExecuted.WaitOne(2000))
                        {
                            Console.WriteLine("Send command timeout:{0}", "#NEWOP\n");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Send command failed:{0}", "#NEWOP\n");
                    }
                    if (SendData(data))
                    {
                        if (!m_CommandExecuted.WaitOne(2000))
                        {
                            Console.WriteLine("Send command timeout:{0}", data);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Send command failed:{0}", data);
                    }
                }
            }
            else
            {
                // Queued commands go out in arrival order, each behind its own #NEWOP, whenever
                // the drain thread next holds the lock.
                m_CommandQueue.Enqueue(data);
                m_CommandEnqueue.Set();
            }
        }

        /// <summary>
        /// Returns false without writing when no port is open, and false when Write throws.
        /// CurrentCmdStr is set before the write, so a reply that arrives at once is matched
        /// against this command.
        /// </summary>
        private bool SendData(string data)
        {
            if (m_RS232 == null)
            {
                return false;
            }
            try
            {
                Console.WriteLine("SendData {0}", data);
                byte[] dat = Encoding.ASCII.GetBytes(data);
                CurrentCmdStr = data;
                m_RS232.Write(dat, 0, dat.Length);
            }
            catch { return false; }
            return true;
        }

        private CPXRaySourceState m_State = new CPXRaySourceState();

        /// <summary>
        /// Last kV accepted by SetKV, -1 until then; SetMA checks mA against it, since the
        /// controller may not have reported the new kV yet.
        /// </summary>
        int m_LastSettingKV = -1;
        public IKVMAConstraintValidator KVMAConstraintValidator
        {
            get { return m_KVMAConstraintValidator; }
        }

        public IXRaySourceState State
        {
            get
            {
                return m_State;
            }
            // Only this setter raises PropertyChanged on the source itself; changes inside the
            // state raise the state's own events.
            protected set
            {
                m_State = value as CPXRaySourceState;
                OnPropChanged("State");
            }
        }

        /// <summary>
        /// Queued, not waited: it returns once the command is enqueued, and the stored kV only
        /// changes when a later !KV reply is parsed. Formatted to three digits, e.g. 90 becomes
        /// #KV090.
        /// </summary>
        public void SetKV(int kv)
        {
            if (m_KVMAConstraintValidator.VerifyKV(kv))
            {
                SendCommand(string.Format("#KV{0}\r", kv.ToString("d3")));
                m_LastSettingKV = kv;
            }
            else
            {
                Console.WriteLine("KV is out of range.");
            }

        }

        /// <summary>
        /// With no SetKV yet, falls back to the last reported kV. Example on the 120 kV model: kV
        /// 100 with 0.5 mA passes and queues #MA0500; kV 100 with 1.2 mA fails the 1.0 limit and
        /// nothing is sent.
        /// </summary>
        public void SetMA(float ma)
        {
            if (m_LastSettingKV < 0)
            {
                m_LastSettingKV = m_State.KV;
            }
            if (m_KVMAConstraintValidator.Verify(m_LastSettingKV, ma))
            {
                SendCommand(string.Format("#MA{0}\r", ((int)(ma * 1000)).ToString("d4")));
            }
            else
            {
                Console.WriteLine("MA is out of range.");
            }
        }

        /// <summary>
        /// Truncates to whole seconds, so 2.9 is sent as #TI002.
        /// </summary>
        public void SetExpTime(float time_second)
        {
            SendCommand(string.Format("#TI{0}\r", ((int)time_second).ToString("d3")));
        }

        /// <summary>
        /// Clears pending queries so the start is not held behind polling. It also sets the
        /// completion so a drain-thread wait in progress returns at once and frees the send lock;
        /// the waited send then resets it before its own #NEWOP. The flag is set first so a polling
        /// round starting meanwhile leaves out kV, mA and time.
        /// </summary>
        public void StartExp()
        {
            m_ExpStarted = true;
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }
            m_CommandExecuted.Set();
            SendCommand("#START\r", true);
        }

        /// <summary>
        /// Same clearing and release as StartExp; the flag is cleared only after the stop has been
        /// sent and waited for, so polling does not query kV, mA or time until then.
        /// </summary>
        public void StopExp()
        {
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }
            m_CommandExecuted.Set();
            SendCommand("#STOP\r", true);
            m_ExpStarted = false;
        }

        /// <summary>
        /// Queues status, error and warning queries every time, and kV, mA and time only while
        /// neither the last status nor the exposure flag shows X-rays on. All are queued, so
        /// replies arrive later through the receive handler.
        /// </summary>
        public void RefreshState()
        {
            SendCommand("?GS\r");
            SendCommand("?GE\r");
            SendCommand("?GA\r");
            if (!m_State.XRayOn && !m_ExpStarted)
            {
                SendCommand("?KV\r");
            }

            if (!m_State.XRayOn && !m_ExpStarted)
            {
                SendCommand("?MA\r");
            }

            if (!m_State.XRayOn && !m_ExpStarted)
            {
                SendCommand("?TI\r");
            }
        }

        /// <summary>
        /// Set from the !TYPE reply; null until then.
        /// </summary>
        private string m_Model;
        public string Model
        {
            get
            {
                return m_Model;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        public void SetFocusSize(int size)
        {
        }
    }

    /// <summary>
    /// Limits for models whose !TYPE reply does not contain 160: kV from 40 to 120, and an mA
    /// ceiling of 1.5 up to 80 kV and 1.0 above it.
    /// </summary>
    public class CP_120B_Validator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        /// <summary>
        /// Negative starting values mark the targets as not yet seeded; the receive handler
        /// replaces each one with the first reading from the controller.
        /// </summary>
        private int m_ToSetKV = -40;
        private float m_ToSetMA = -0.1f;
        private int m_ToSetEXPTime = -10;

        public int KVMin
        {
            get { return 40; }
        }

        public int KVMax
        {
            get { return 120; }
        }

        float m_MAMin;
        public float MAMin
        {
            get { return m_MAMin; }
            set
            {
                m_MAMin = value;
                OnPropChanged("MAMin");
            }
        }

        float m_MAMax;
        public float MAMax
        {
            get { return m_MAMax; }
            set
            {
                m_MAMax = value;
                OnPropChanged("MAMax");
            }
        }

        public int ToSetKV
        {
            get { return m_ToSetKV; }
            // Calls Verify only to update MAMax for the new kV; its result is dropped.
            set
            {
                m_ToSetKV = value;
                Verify(value, m_ToSetMA);
                OnPropChanged("ToSetKV");
            }
        }

        public float ToSetMA
        {
            get { return m_ToSetMA; }
            set
            {
                m_ToSetMA = value;
                OnPropChanged("ToSetMA");
            }
        }

        /// <summary>
        /// Also sets MAMax for kv. At exactly 80 kV both branches apply, so the 1.5 limit wins. The
        /// bounds sit just above each limit, so 1.5 and 1.0 themselves pass: kV 60 with 1.5 mA is
        /// true, kV 100 with 1.2 mA is false.
        /// </summary>
        public bool Verify(int kv, float ma)
        {
            if (kv <= 80)
            {
                MAMax = 1.5f;
            }
            else
            {
                MAMax = 1.0f;
            }
            if (kv <= 80 && ma < 1.5000200f)
            {
                return true;
            }
            else if (kv >= 80 && ma < 1.0000100f)
            {
                return true;
            }
            return false;
        }

        public int ToSetEXPTime
        {
            get { return m_ToSetEXPTime; }
            set
            {
                m_ToSetEXPTime = value;
                OnPropChanged("ToSetEXPTime");
            }
        }

        /// <summary>
        /// Inclusive range, so 40 and 120 both pass.
        /// </summary>
        public bool VerifyKV(int kv)
        {
            if (kv < KVMin || kv > KVMax)
            {
                return false;
            }
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        /// <summary>
        /// Focus size is not tracked; reads 0 and ignores writes.
        /// </summary>
        public int ToSetFocusSize
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// focusSize plays no part in the result.
        /// </summary>
        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }

    /// <summary>
    /// Limits for models whose !TYPE reply contains 160: kV from 60 to 160, and a fixed mA ceiling
    /// of 0.5 at any kV.
    /// </summary>
    public class CP_160B_Validator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        /// <summary>
        /// Negative until seeded by the first controller reading.
        /// </summary>
        private int m_ToSetKV = -60;
        private float m_ToSetMA = -0.1f;
        private int m_ToSetEXPTime = -10;

        public int KVMin
        {
            get { return 60; }
        }

        public int KVMax
        {
            get { return 160; }
        }
        float m_MAMin;
        public float MAMin
        {
            get { return m_MAMin; }
            set
            {
                m_MAMin = value;
                OnPropChanged("MAMin");
            }
        }

        float m_MAMax;
        public float MAMax
        {
            get { return m_MAMax; }
            set
            {
                m_MAMax = value;
                OnPropChanged("MAMax");
            }
        }

        public int ToSetKV
        {
            get { return m_ToSetKV; }
            set
            {
                m_ToSetKV = value;
                Verify(value, m_ToSetMA);
                OnPropChanged("ToSetKV");
            }
        }

        public float ToSetMA
        {
            get { return m_ToSetMA; }
            set
            {
                m_ToSetMA = value;
                OnPropChanged("ToSetMA");
            }
        }

        /// <summary>
        /// kv does not affect the result; 0.5 passes through the small margin above it, and 0.6
        /// fails.
        /// </summary>
        public bool Verify(int kv, float ma)
        {
            MAMax = 0.5f;
            if (ma <= 0.5002f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive range, so 60 and 160 both pass.
        /// </summary>
        public bool VerifyKV(int kv)
        {
            if (kv < KVMin || kv > KVMax)
            {
                return false;
            }
            return true;
        }

        public int ToSetEXPTime
        {
            get { return m_ToSetEXPTime; }
            set
            {
                m_ToSetEXPTime = value;
                OnPropChanged("ToSetEXPTime");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        public int ToSetFocusSize
        {
            get { return 0; }
            set { }
        }

        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }
}
