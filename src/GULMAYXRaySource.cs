/*
 * Drives an X-ray source over one serial port using a short ASCII command-and-reply protocol, and
 * checks kV and mA requests against GULMAY_Validator limits before sending them. Initialize opens
 * the port, starts one background worker, attaches the receive handler, powers the source on and
 * then starts a once-a-second poll of status queries. Setters and polls go into a queue that the
 * worker writes one at a time, each waiting up to 2 s for its reply, while StartExp and StopExp
 * clear the queue and write directly on the caller's thread. SendData records each outgoing
 * command in CurrentCmdStr, and the receive handler releases the waiter through m_CommandExecuted
 * only when a reply's prefix matches it, storing parsed readings in m_State along the way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;

namespace FENVOZO.XRaySource
{
    /// <summary>
    /// Commands start with "!" to set or act or "?" to query, carry zero-padded three-digit values
    /// and end in a carriage return.
    /// </summary>
    public class GULMAYXRaySource : IXRaySource, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so every instance of this class shares one port. Initialize returns at once
        /// while it is non-null, and its failure path sets it back to null so a later call can try
        /// again.
        /// </summary>
        private static SerialPort m_RS232 = null;

        /// <summary>
        /// The synchronized wrapper locks single calls, but the worker and the exposure methods
        /// also lock SyncRoot so a Count check and the Dequeue or Clear that follows cannot be
        /// split.
        /// </summary>
        System.Collections.Queue m_CommandQueue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
        /// <summary>
        /// Set by the receive handler when a reply matches CurrentCmdStr; as an AutoResetEvent it
        /// releases one waiting sender and then resets itself.
        /// </summary>
        AutoResetEvent m_CommandExecuted = new AutoResetEvent(false);
        /// <summary>
        /// Set on each enqueue to wake the worker. Several enqueues collapse into one signal, which
        /// is enough because the worker drains the whole queue on every wake.
        /// </summary>
        AutoResetEvent m_CommandEnqueue = new AutoResetEvent(false);
        /// <summary>
        /// Held by whoever has a command on the line, the worker or a direct send, so the two
        /// never write the port or share CurrentCmdStr at once.
        /// </summary>
        object m_SendLocker = new object();
        /// <summary>
        /// Kept only so StartCommandProc can tell that the worker already runs.
        /// </summary>
        Thread m_CommandProc = null;
        /// <summary>
        /// Collects reply text across DataReceived events until a line end arrives.
        /// </summary>
        string m_RecievedBuffer = string.Empty;

        /// <summary>
        /// Read by the polling loop before each round.
        /// </summary>
        private bool m_IsAutoRefresh = false;
        /// <summary>
        /// Used by SetKV and SetMA for range checks; the receive handler also seeds its ToSet
        /// values from the first readings.
        /// </summary>
        IKVMAConstraintValidator m_KVMAConstraintValidator = new GULMAY_Validator();
        /// <summary>
        /// Filled in by the receive handler from replies and by Initialize on success.
        /// </summary>
        CPXRaySourceState m_State = new CPXRaySourceState();

        /// <summary>
        /// On any exception the port is closed and set back to null, and IsConnected stays unset;
        /// errors are logged, not rethrown.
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
                // The handler is attached before the power-on send below, so that its reply can
                // release the wait.
                m_RS232.DataReceived += RS232_DataReceived;

                // This sent directly with wait set, so Initialize blocks for up to 2 s until a
                // "!P" reply arrives; without one, it fails below like any other failure.
                if (!SendCommand("!P000\r", true)) //pos on;
                {
                    throw new TimeoutException("No reply to power on");
                }

                // Polling starts only after power-on has been answered.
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

            // Reached only when every step in the try block succeeded.
            m_State.IsConnected = true;
        }

        /// <summary>
        /// For true, sets the flag and starts a polling loop on a thread-pool thread; for false, it
        /// only clears the flag, and the loop ends at its next check, within about a second.
        /// </summary>
        private void AutoRefreshState(bool on)
        {
            m_IsAutoRefresh = on;
            if (on)
            {
                // Once started, it enqueues the five queries every second, once the last round has
                // drained, until m_IsAutoRefresh is cleared.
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

        private void StartCommandProc()
        {
            // One background worker per instance, however often Initialize is tried.
            if (m_CommandProc != null)
            {
                return;
            }
            // The worker sleeps until something is enqueued, then sends queued commands one by one
            // until the queue is empty, so at most one queued command is on the line at a time.
            Thread t = new Thread(() =>
                {
                    while (true)
                    {
                        m_CommandEnqueue.WaitOne();
                        while (m_CommandQueue.Count > 0)
                        {
                            string cmd = string.Empty;
                            // Count is checked again under the lock because StartExp or StopExp
                            // may have cleared the queue since the outer check; cmd then stays
                            // empty and is skipped.
                            lock (m_CommandQueue.SyncRoot)
                            {
                                if (m_CommandQueue.Count > 0)
                                {
                                    cmd = m_CommandQueue.Dequeue() as string;
                                }
                            }

                            if (!string.IsNullOrEmpty(cmd))
                            {
                                // The lock is held through the wait for the reply, so a direct
                                // send from StartExp or StopExp waits until this command is
                                // answered or times out.
                                lock (m_SendLocker)
                                {
                                    if (SendData(cmd))
                                    {
                                        // A timeout is only logged; the worker moves on to the
                                        // next command without resending this one.
                                        if (!m_CommandExecuted.WaitOne(2000))
                                        {
                                            Console.WriteLine("Send command timeout:{0}", cmd);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Send command failed:{0}", cmd);
                                        // A failed write, for example while the port is null,
                                        // drops the command and pauses 1 s before the next one.
                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                        }
                    }
                }
            );
            t.Name = "CommandProc";
            // Background, so the endless loop does not keep the process alive.
            t.IsBackground = true;
            t.Start();
            m_CommandProc = t;
        }

        /// <summary>
        /// The last command written, set by SendData; each reply branch compares its own prefix
        /// with it to decide whether to release the waiter.
        /// </summary>
        string CurrentCmdStr = null;
        /// <summary>
        /// Runs on the serial port's event thread. It gathers text until it ends in a line end,
        /// splits it at carriage returns, strips parentheses and dispatches each line on its first
        /// two characters, case-insensitively, to store readings and release the waiting sender.
        /// </summary>
        void RS232_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var port = sender as SerialPort;
                var buff = new byte[port.BytesToRead];
                port.Read(buff, 0, buff.Length);
                var result = Encoding.ASCII.GetString(buff);

                // A chunk that starts with one of these marks begins a new reply and discards any
                // unfinished text; any other chunk continues the current one.
                if (result.StartsWith("!") || result.StartsWith("?") || result.StartsWith("("))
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

                string[] rbuff = m_RecievedBuffer.Split(new [] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                // Emptied once split, so a line-end arriving on its own does not handle it again.
                m_RecievedBuffer = string.Empty;
                foreach (string st in rbuff)
                {
                    if (!string.IsNullOrEmpty(st))
                    {
                        // Parentheses are removed so that a wrapped reply is matched like a bare
                        // one.
                        result = st.Replace("(", "").Replace(")", "");

                        if (result.ToUpperInvariant().StartsWith("!V")) // wait for set KV
                        {
                            // Only a reply of the same kind as the command on the line releases
                            // the wait; the other branches follow the same pattern.
                            if (CurrentCmdStr.StartsWith("!V"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("?V")) // kv
                        {
                            try
                            {
                                // The three characters after "?V" are the kV, so "?V080" gives 80;
                                // a short or non-numeric reply is swallowed by the catch below and
                                // the old value stays.
                                m_State.KV = int.Parse(result.Substring(2, 3));
                                // Copies the reading into the validator only while ToSetKV still
                                // holds its negative starting value, so the first reading seeds it
                                // and later ones leave it alone.
                                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetKV < 0 && m_KVMAConstraintValidator.ToSetKV != m_State.KV)
                                {
                                    m_KVMAConstraintValidator.ToSetKV = m_State.KV;
                                }
                            }
                            catch { }
                            if (CurrentCmdStr.StartsWith("?V"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("!I")) // wait for set MA
                        {
                            if (CurrentCmdStr.StartsWith("!I"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("?I")) // MA
                        {
                            try
                            {
                                // The reading is in tenths of a mA, the same scale SetMA sends, so
                                // "?I025" gives 25 / 10 = 2.5.
                                m_State.MA = int.Parse(result.Substring(2, 3)) / 10.0f;
                                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetMA < 0 && m_KVMAConstraintValidator.ToSetMA != m_State.MA)
                                {
                                    m_KVMAConstraintValidator.ToSetMA = m_State.MA;
                                }
                            }
                            catch
                            {
                            }
                            if (CurrentCmdStr.StartsWith("?I"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("?T")) // time
                        {
                            // The three digits are minutes, stored as seconds: "?T002" gives 2 *
                            // 60 = 120.
                            try
                            {
                                //Minutes
                                m_State.ExpTime = float.Parse(result.Substring(2, 3)) * 60;
                                if (m_KVMAConstraintValidator != null && m_KVMAConstraintValidator.ToSetEXPTime < 0 && m_KVMAConstraintValidator.ToSetEXPTime != (int)m_State.ExpTime)
                                {
                                    m_KVMAConstraintValidator.ToSetEXPTime = (int)m_State.ExpTime;
                                }
                            }
                            catch
                            {
                            }

                            if (CurrentCmdStr.StartsWith("?T"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("!T")) // set time
                        {
                            if (CurrentCmdStr.StartsWith("!T"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("!X")) // exposure on
                        {
                            if (CurrentCmdStr.StartsWith("!X"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("!O")) // exposure off
                        {
                            if (CurrentCmdStr.StartsWith("!O"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("?E")) // check error
                        {
                            //result is:?E		P083			
                            if (result.Length > 2)
                            {
                                // Everything after "?E" is kept as the error text; a bare "?E"
                                // clears it.
                                m_State.ErrorCodeStr = result.Substring(2, result.Length - 2);
                            }
                            else
                            {
                                m_State.ErrorCodeStr = "";
                            }
                            if (CurrentCmdStr.StartsWith("?E"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("?M")) // check exp status
                        {
                            // XRayOn becomes true only when the three status digits parse to 4.
                            // This parse has no catch of its own, so a malformed reply goes to the
                            // outer catch and the remaining lines of the batch are not handled.
                            m_State.XRayOn = int.Parse(result.Substring(2, 3)) == 4;
                            if (CurrentCmdStr.StartsWith("?M"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else if (result.ToUpperInvariant().StartsWith("!P")) // status on/off
                        {
                            // This is the reply that ends Initialize's power-on wait.
                            if (CurrentCmdStr.StartsWith("!P"))
                            {
                                m_CommandExecuted.Set();
                            }
                        }
                        else
                        {
                            // Lines with any other prefix are logged and release no waiter.
                            Console.WriteLine("Unkonwn response....");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and kept from leaving the event handler.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// wait = true writes on the caller's thread, after any command the worker has on the line,
        /// and blocks for up to 2 s for the reply; it returns false if none came. wait = false only
        /// enqueues the command and returns.
        /// </summary>
        private bool SendCommand(string data, bool wait=false)
        {
            if (wait)
            {
                lock (m_SendLocker)
                {
                    // A completion left from an earlier command must not release this wait.
                    m_CommandExecuted.Reset();
                    if (SendData(data))
                    {
                        if (!m_CommandExecuted.WaitOne(2000))
                        {
                            Console.WriteLine("Send command timeout:{0}", data);
                            return false;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Send command failed:{0}", data);
                        return false;
                    }
                }
            }
            else
            {
                // The queued path always reports true; how the send went is only logged later by
                // the worker.
                m_CommandQueue.Enqueue(data);
                m_CommandEnqueue.Set();
            }
            return true;
        }

        /// <summary>
        /// Writes the command as ASCII bytes. Returns false when the port is null or the write
        /// throws.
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
                var buff = Encoding.ASCII.GetBytes(data);

                // Set before the write, so a fast reply is matched against this command rather
                // than the previous one.
                CurrentCmdStr = data;

                m_RS232.Write(buff, 0, buff.Length);
            }
            catch
            {
                return false;
            }
            return true;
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

        /// <summary>
        /// The last kV accepted by SetKV, or -1 before any; SetMA checks its mA against it.
        /// </summary>
        int m_LastSettingKV = -1;
        /// <summary>
        /// Queues the command only when VerifyKV accepts the value, so 80 becomes "!V080\r"; "d3"
        /// only pads, so 1000 would go out as four digits. Rejected values are logged and not sent.
        /// </summary>
        public void SetKV(int kv)
        {
            if (m_KVMAConstraintValidator.VerifyKV(kv))
            {
                SendCommand(string.Format("!V{0}\r", kv.ToString("d3")));
                m_LastSettingKV = kv;
            }
            else
            {
                Console.WriteLine("KV is out of range.");
            }
        }

        /// <summary>
        /// Checks ma against the kV last set, falling back to the latest kV reading when none has
        /// been set, then queues it in tenths: 2.5 becomes 25 and "!I025\r". The cast truncates, so
        /// 2.57 is also sent as 025.
        /// </summary>
        public void SetMA(float ma)
        {
            if (m_LastSettingKV < 0)
            {
                m_LastSettingKV = m_State.KV;
            }

            if (m_KVMAConstraintValidator.Verify(m_LastSettingKV, ma))
            {
                SendCommand(string.Format("!I{0}\r", ((int)(ma * 10)).ToString("d3")));
            }
            else
            {
                Console.WriteLine("MA is out of range.");
            }
        }

        /// <summary>
        /// Converts to whole minutes, rounded down and at least 1: 150 s gives 2 and "!T002\r",
        /// while 30 s gives 0, which is raised to 1.
        /// </summary>
        public void SetExpTime(float time_second)
        {
            int minutes = (int)(time_second / 60); // in minutes
            minutes = minutes < 1 ? 1 : minutes;
            SendCommand(string.Format("!T{0}\r", minutes.ToString("d3")));
        }

        bool m_ExpStarted = false;
        /// <summary>
        /// Drops every queued command, so pending settings and polls are lost, then switches
        /// exposure on directly and waits up to 2 s for the "!X" reply.
        /// </summary>
        public void StartExp()
        {
            m_ExpStarted = true;
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }

            // The event is pre-set so a worker blocked on an earlier command is released at once;
            // the direct send below resets it before it writes.
            m_CommandExecuted.Set();
            SendCommand("!X\r", true);
        }

        /// <summary>
        /// Same order as StartExp with the off command; m_ExpStarted is cleared only after the
        /// direct send has returned.
        /// </summary>
        public void StopExp()
        {
            lock (m_CommandQueue.SyncRoot)
            {
                m_CommandQueue.Clear();
            }

            m_CommandExecuted.Set();
            SendCommand("!O\r", true);
            m_ExpStarted = false;
        }

        /// <summary>
        /// The worker sends these five queries in this order, each waiting up to 2 s for its reply,
        /// and the replies fill ErrorCodeStr, XRayOn, KV, MA and ExpTime.
        /// </summary>
        public void RefreshState()
        {
            SendCommand("?E\r");    //gulmay status
            SendCommand("?M\r");    //gulmay status
            SendCommand("?V\r");
            SendCommand("?I\r");
            SendCommand("?T\r");
        }

        /// <summary>
        /// Always "GULMAY"; nothing in this class assigns m_Model again.
        /// </summary>
        public string Model
        {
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
            // nothing do with this for GULMAY x-ray source
        }

        private string m_Model = "GULMAY";
    }


    /// <summary>
    /// kV has only a lower bound of 0; the mA range defaults to 0 to 99999.9 and can be changed;
    /// focus size is not used.
    /// </summary>
    public class GULMAY_Validator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        public int KVMin
        {
            get { return 0; }
        }

        public int KVMax
        {
            get { return int.MaxValue; }
        }

        private float m_MAMin = 0;
        public float MAMin
        {
            get { return m_MAMin; }
            set { m_MAMin = value; OnPropChanged("MAMin"); }
        }

        private float m_MAMax = 99999.9f;
        public float MAMax
        {
            get { return m_MAMax; }
            set { m_MAMax = value; OnPropChanged("MAMax"); }
        }

        /// <summary>
        /// The ToSet values start negative; the receive handler treats a negative value as unset
        /// and replaces it with the first reading.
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
        /// Focus size plays no part in the check.
        /// </summary>
        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }
}
