/*
 * Drives an ICM X-ray source over a serial port, using the same queue, worker and reply-matching
 * scheme as the GULMAY driver but with different commands and framing. Commands start with "#" to
 * set or act or "?" to query, and SendData inserts a one-byte checksum before the closing carriage
 * return. Replies start with "!", and the receive handler treats each complete reply as one
 * message, matching a three-character prefix against the command held in CurrentCmdStr. Polling
 * sends two queries whose replies fill the error text and the kV, mA and time readings, and
 * Initialize also queues a model query whose reply replaces Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;

namespace FENVOZO.XRaySource
{
    public class ICMXRaySource : IXRaySource, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance of this class shares it; Initialize does nothing while it is
        /// set.
        /// </summary>
        private static SerialPort m_RS232 = null;

        /// <summary>
        /// Count checks and the Dequeue or Clear that follows them are done under SyncRoot.
        /// </summary>
        System.Collections.Queue m_CommandQueue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
        /// <summary>
        /// Set by the receive handler when a reply matches the command on the line.
        /// </summary>
        AutoResetEvent m_CommandExecuted = new AutoResetEvent(false);
        /// <summary>
        /// One signal covers any number of enqueues, because the worker drains the queue fully on
        /// each wake.
        /// </summary>
        AutoResetEvent m_CommandEnqueue = new AutoResetEvent(false);
        /// <summary>
        /// Held by whoever has a command on the line, the worker or a direct send, so the two
        /// never write the port or share CurrentCmdStr at once.
        /// </summary>
        object m_SendLocker = new object();
        /// <summary>
        /// Reply text gathered across DataReceived events.
        /// </summary>
        string m_RecievedBuffer = string.Empty;

        private bool m_IsAutoRefresh = false;
        IKVMAConstraintValidator m_KVMAConstraintValidator = new ICM_Validator();
        CPXRaySourceState m_State = new CPXRaySourceState();

        /// <summary>
        /// Unlike the GULMAY driver, nothing here waits for a reply, so IsConnected is set once the
        /// port opens even if the source never answers. Open failures are logged, and the port is
        /// closed and set back to null.
        /// </summary>
        public void Initialize(string com, int baudRate, Parity p, int dataBits, StopBits stopbits)
        {
            if (m_RS232 != null)
            {
                // already initialized
                return;
            }

            try
            {
                m_RS232 = new SerialPort(com, baudRate, p, dataBits, stopbits);
                m_RS232.DiscardNull = true;
                m_RS232.DtrEnable = true;
                m_RS232.RtsEnable = true;
                m_RS232.Open();

                StartCommandProc();
                m_RS232.DataReceived += RS232_DataReceived;

                // Queued ahead of the first poll round; m_Model keeps "ICM" until the "!MD" reply
                // arrives.
                SendCommand("?MD\r", false); //get machine model

                AutoRefreshState(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Init XRay source controller failed:{0}", ex);
                try
                {
                    m_RS232.Close();
                }
                catch
                { }
                m_RS232 = null;
                return;
            }

            m_State.IsConnected = true;
        }

        /// <summary>
        /// For true, starts a thread-pool loop that polls every second while the queue is empty;
        /// for false, it only clears the flag, so the loop ends at its next check.
        /// </summary>
        private void AutoRefreshState(bool on)
        {
            m_IsAutoRefresh = on;
            if (on)
            {
                // A round is queued every second, once the last one has drained, until
                // m_IsAutoRefresh is cleared.
                System.Threading.ThreadPool.QueueUserWorkItem((o) => // auto refresh state
                {
                    while (m_IsAutoRefresh)
                    {
                        if (m_CommandQueue.Count == 0)
                        {
                            RefreshState();
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                );
            }
        }

        /// <summary>
        /// Starts a background worker that wakes on each enqueue signal and sends queued commands
        /// one at a time. It holds m_SendLocker until each reply arrives or 2 s pass, so direct
        /// sends from StartExp and StopExp wait behind it.
        /// </summary>
        private void StartCommandProc()
        {
            Thread t = new Thread(() =>
                {
                    while (true)
                    {
                        m_CommandEnqueue.WaitOne();
                        while (m_CommandQueue.Count > 0)
                        {
                            string cmd = string.Empty;
                            // Checked again under the lock because StartExp or StopExp may clear
                            // the queue between the outer check and the dequeue.
                            lock (m_CommandQueue.SyncRoot)
                            {
                                if (m_CommandQueue.Count > 0)
                                {
                                    cmd = m_CommandQueue.Dequeue() as string;
                                }
                            }

                            if (!string.IsNullOrEmpty(cmd))
                            {
                                lock (m_SendLocker)
                                {
                                    if (SendData(cmd))
                                    {
                                        // On timeout the command is logged and dropped, and the
                                        // next one is sent.
                                        if (!m_CommandExecuted.WaitOne(2000))
                                        {
                                            Console.WriteLine("Send command timeout:{0}", cmd);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Send command failed:{0}", cmd);
                                        // After a failed write the command is dropped and the
                                        // worker pauses 1 s.
                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                        }
                    }
                }
            );
            t.Name = "CommandProc";
            t.IsBackground = true;
            t.Start();
        }


        /// <summary>
        /// The last command written; the handler compares its prefix with each reply.
        /// </summary>
        string CurrentCmdStr = null;
        /// <summary>
        /// Runs on the serial port's event thread. Text is gathered until it ends in a line end;
        /// the whole buffer is then taken as one reply and dispatched on its first three
        /// characters, upper-cased.
        /// </summary>
        void RS232_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var port = sender as SerialPort;
            var buff = new byte[port.BytesToRead];
            port.Read(buff, 0, buff.Length);
            var result = Encoding.ASCII.GetString(buff);

            // Only a chunk starting with "!" begins a new reply and discards unfinished text; any
            // other chunk is appended.
            if (result.StartsWith("!"))
            {
                m_RecievedBuffer = result;
            }
            else
            {
                m_RecievedBuffer += result;
            }

            if (!m_RecievedBuffer.EndsWith("\r") && !m_RecievedBuffer.EndsWith("\n"))
            {
                // data not complete, wait for next
                return;
            }

            Console.WriteLine("RS232_DataReceived:{0}", m_RecievedBuffer);

            result = m_RecievedBuffer;
            // Emptied once taken, so a line-end arriving on its own does not handle it again.
            m_RecievedBuffer = string.Empty;

            // The reply is upper-cased, but the command prefix is compared as written, so "#kV"
            // has to match the case that SetKV sends.
            if (result.ToUpperInvariant().StartsWith("!KV")) // wait for set KV
            {
                if (CurrentCmdStr.StartsWith("#kV"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!MA")) // wait for set MA
            {
                if (CurrentCmdStr.StartsWith("#MA"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!TP")) // set time[TP]
            {
                if (CurrentCmdStr.StartsWith("#TP"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!ON")) // exposure on
            {
                if (CurrentCmdStr.StartsWith("#ON"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!OF")) // exposure off
            {
                if (CurrentCmdStr.StartsWith("#OF"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!ST")) // check error
            {
                //result in buff of:!ST22VE02400
                m_State.ErrorCodeStr = result.Substring(3, result.Length - 5);
                if (CurrentCmdStr.StartsWith("?ST"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!SE")) // check exp status[KV]
            {
                //result in buff of:!SE0902470000BF03
                m_State.KV = int.Parse(result.Substring(3, 3));
                // Each ToSet value is seeded from the first reading while it still holds its
                // negative starting value, and is left alone after that.
                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetKV < 0 && m_KVMAConstraintValidator.ToSetKV != m_State.KV)
                {
                    m_KVMAConstraintValidator.ToSetKV = m_State.KV;
                }

                // The mA digits are whole units, as SetMA sends them. For example, "247" gives 247.
                m_State.MA = int.Parse(result.Substring(6, 3));
                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetMA < 0 && m_KVMAConstraintValidator.ToSetMA != m_State.MA)
                {
                    m_KVMAConstraintValidator.ToSetMA = m_State.MA;
                }
                // Time is reported in minutes, as SetExpTime sends it, and stored in seconds.
                m_State.ExpTime = float.Parse(result.Substring(9, 3)) * 60;

                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetEXPTime < 0 && m_KVMAConstraintValidator.ToSetEXPTime != (int)m_State.ExpTime)
                {
                    m_KVMAConstraintValidator.ToSetEXPTime = (int)m_State.ExpTime;
                }
                if (CurrentCmdStr.StartsWith("?SE"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else if (result.ToUpperInvariant().StartsWith("!MD")) // machine model
            {
                //result in buff of:!MD225140WS	
                m_Model = result.Substring(3, result.Length - 5);
                if (CurrentCmdStr.StartsWith("?MD"))
                {
                    m_CommandExecuted.Set();
                    return;
                }
            }
            else
            {
                // Only replies with an unknown prefix reach here; a known reply that does not
                // match CurrentCmdStr ends the method without releasing the waiter.
                Console.WriteLine("Unkonwn response....");
            }
        }

        /// <summary>
        /// With wait = true, writes on the caller's thread once the worker is done with its command
        /// and blocks up to 2 s for the reply; failures are only logged, since nothing is returned.
        /// With wait = false, queues the command and wakes the worker.
        /// </summary>
        private void SendCommand(string data, bool wait = false)
        {
            if (wait)
            {
                // After any command the worker has on the line.
                lock (m_SendLocker)
                {
                    // A completion left from an earlier command must not release this wait.
                    m_CommandExecuted.Reset();
                    if (SendData(data))
                    {
                        if (!m_CommandExecuted.WaitOne(2000))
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
                m_CommandQueue.Enqueue(data);
                m_CommandEnqueue.Set();
            }
        }

        /// <summary>
        /// CurrentCmdStr is set before the write so that the reply is matched to this command.
        /// Returns false when the port is null or any step throws.
        /// </summary>
        private bool SendData(string data)
        {
            if (m_RS232 == null)
            {
                return false;
            }

            try
            {
                byte chksum = GetChecksum(data);
                Console.WriteLine("SendData {0}", data);
                var buff = Encoding.ASCII.GetBytes(data);

                CurrentCmdStr = data;
                List<byte> buffList = new List<byte>();
                buffList.AddRange(buff);
                // The checksum goes before the last byte, the carriage return, so "?ST\r" goes out
                // as '?', 'S', 'T', 230, '\r'.
                buffList.Insert(buffList.Count - 1, chksum);

                m_RS232.Write(buffList.ToArray(), 0, buffList.Count);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds the character codes of all but the last character and keeps the low eight bits:
        /// "?ST\r" gives 63 + 83 + 84 = 230, and a sum of 300 would give 44.
        /// </summary>
        private byte GetChecksum(string data)
        {
            int iSum = 0;
            for (int i = 0; i < data.Length - 1; i++)//cr字符不需要
            {
                iSum += (byte)data[i];
            }

            return (byte)iSum;
        }

        public IKVMAConstraintValidator KVMAConstraintValidator
        {
            get { return m_KVMAConstraintValidator; }
        }

        public IXRaySourceState State
        {
            get { return m_State; }
            protected set { m_State = value as CPXRaySourceState; OnPropChanged("State"); }
        }

        int m_LastSettingKV = -1;
        /// <summary>
        /// Queued only when VerifyKV accepts 40 to 140, so 90 becomes "#kV090\r".
        /// </summary>
        public void SetKV(int kv)
        {
            if (m_KVMAConstraintValidator.VerifyKV(kv))
            {
                SendCommand(string.Format("#kV{0}\r", kv.ToString("d3")));
                m_LastSettingKV = kv;
            }
            else
            {
                Console.WriteLine("KV is out of range.");
            }
        }

        /// <summary>
        /// Checks ma with the last kV set, or with the latest reading if none has been set, and
        /// sends whole mA; the cast truncates, so 12.9 goes out as "#MA012\r".
        /// </summary>
        public void SetMA(float ma)
        {
            if (m_LastSettingKV < 0)
            {
                m_LastSettingKV = m_State.KV;
            }

            if (m_KVMAConstraintValidator.Verify(m_LastSettingKV, ma))
            {

                SendCommand(string.Format("#MA{0}\r", ((int)ma).ToString("d3")));
            }
            else
            {
                Console.WriteLine("MA is out of range.");
            }
        }

        /// <summary>
        /// Whole minutes, at least 1, written as four digits: 150 s gives "#TP0002\r", and 30 s
        /// gives "#TP0001\r".
        /// </summary>
        public void SetExpTime(float time_second)
        {
            int minutes = (int)(time_second / 60); // in minutes
            minutes = minutes < 1 ? 1 : minutes;
            SendCommand(string.Format("#TP{0}\r", minutes.ToString("d4")));
        }

        bool m_ExpStarted = false;
        /// <summary>
        /// Drops all queued commands and switches exposure on directly, waiting up to 2 s for
        /// "!ON".
        /// </summary>
        public void StartExp()
        {
            m_ExpStarted = true;
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }

            // The event is pre-set to release a worker that is waiting on an earlier reply; the
            // direct send below resets it before it writes.
            m_CommandExecuted.Set();
            SendCommand("#ON\r", true); //electricity on;
        }

        /// <summary>
        /// Same order as StartExp; m_ExpStarted is cleared after the direct send returns.
        /// </summary>
        public void StopExp()
        {
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }

            m_CommandExecuted.Set();
            SendCommand("#OF\r", true);
            m_ExpStarted = false;
        }

        /// <summary>
        /// Two queued queries per round: "?ST" fills ErrorCodeStr, and "?SE" fills KV, MA and
        /// ExpTime.
        /// </summary>
        public void RefreshState()
        {
            SendCommand("?ST\r");
            SendCommand("?SE\r");
        }

        /// <summary>
        /// get ICM machine's model
        /// </summary>
        public string Model
        {
            // Starts as "ICM" and is replaced by the text of each "!MD" reply.
            get { return m_Model; }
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
            // nothing do with this for ICM x-ray source
        }

        private string m_Model = "ICM";
    }

    /// <summary>
    /// kV is fixed at 40 to 140, the mA range defaults to 0 to 1000 and can be changed, and focus
    /// size is not used.
    /// </summary>
    public class ICM_Validator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        public int KVMin
        {
            get { return 40; }
        }

        public int KVMax
        {
            get { return 140; }
        }

        private float m_MAMin = 0;
        public float MAMin
        {
            get { return m_MAMin; }
            set { m_MAMin = value; OnPropChanged("MAMin"); }
        }

        private float m_MAMax = 1000;
        public float MAMax
        {
            get { return m_MAMax; }
            set { m_MAMax = value; OnPropChanged("MAMax"); }
        }

        /// <summary>
        /// Negative starting values mark the ToSet fields as unset until a reading fills them.
        /// </summary>
        private int m_ToSetKV = -40;
        public int ToSetKV
        {
            get { return m_ToSetKV; }
            set { m_ToSetKV = value; this.Verify(value, m_ToSetMA); OnPropChanged("ToSetKV"); }
        }

        float m_ToSetMA = -0.1f;
        public float ToSetMA
        {
            get { return m_ToSetMA; }
            set { m_ToSetMA = value; OnPropChanged("ToSetMA"); }
        }

        /// <summary>
        /// Both bounds are inclusive for both values.
        /// </summary>
        public bool Verify(int kv, float ma)
        {
            return ma <= this.MAMax && ma >= this.MAMin && kv >= this.KVMin && kv <= this.KVMax;
        }

        public bool VerifyKV(int kv)
        {
            return kv >= this.KVMin && kv <= this.KVMax;
        }

        int m_ToSetEXPTime = -10;
        public int ToSetEXPTime
        {
            get { return m_ToSetEXPTime; }
            set { m_ToSetEXPTime = value; OnPropChanged("ToSetEXPTime"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region property 
        private void OnPropChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }
        #endregion

        /// <summary>
        /// Always 0; assignments are discarded.
        /// </summary>
        public int ToSetFocusSize
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Focus size is not part of the check.
        /// </summary>
        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }
}
