/*
 * Drives a YXLON source over one serial port shared by all instances, using ASCII frames that
 * start with "@" and end with character 26. Most commands go into a queue, drained by a background
 * thread that sends one frame at a time and waits up to 2 s for an acknowledgement. Exposure start
 * and stop go straight out on the caller's thread, and m_SendLocker keeps the two paths from
 * overlapping. Replies arrive through DataReceived, which splits them into frames and writes kV,
 * mA, error bits and the model into the state. After Initialize, a pool thread queues a status
 * round whenever the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Collections;
using System.Threading;
using System.IO;
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    public class YXLONXRaySource : IXRaySource, INotifyPropertyChanged
    {
        private IKVMAConstraintValidator m_KVMAConstraintValidator = new YXLONKVMAConstraintValidator();
        private CPXRaySourceState m_State = new CPXRaySourceState();
        /// <summary>
        /// Command frames waiting for the sender thread. m_CommandEnqueue wakes that thread, and
        /// m_CommandExecuted is set when an acknowledgement frame arrives.
        /// </summary>
        private Queue m_CommandQueue = Queue.Synchronized(new Queue());
        private AutoResetEvent m_CommandExecuted = new AutoResetEvent(false);
        private AutoResetEvent m_CommandEnqueue = new AutoResetEvent(false);
        /// <summary>
        /// Held by whoever has a frame on the line, the sender thread or a synchronous send, so
        /// the two never write the port or share the ack event at once.
        /// </summary>
        private object m_SendLocker = new object();
        /// <summary>
        /// Collects chunks of a reply until it ends with EOR; a chunk starting with "@" replaces
        /// whatever is there.
        /// </summary>
        private string m_RecievedBuffer;
        private bool m_IsAutoRefresh;
        private string CurrentCmdStr;
        private bool m_ExpStarted;
        private static readonly char EOR = (char)26;

        /// <summary>
        /// Static, so every instance shares one port; only the first successful Initialize opens
        /// it.
        /// </summary>
        private static SerialPort m_RS232 = null;
        /// <summary>
        /// Stays -1 until SetKV accepts a value; until then SetMA falls back on the reported
        /// State.KV.
        /// </summary>
        private int m_LastSettingKV = -1;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropChanged(string pName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pName));
            }
        }

        /// <summary>
        /// A second call, from this or another instance, returns at once while the port exists, so
        /// that instance starts no sender thread or polling and its IsConnected stays false. On
        /// failure, the port is closed and reset to null so a later call can retry, and IsConnected
        /// is not set. The sender thread starts before the DataReceived handler is attached.
        /// </summary>
        public void Initialize(string com, int baudRate, System.IO.Ports.Parity p, int dataBits, System.IO.Ports.StopBits stopbits)
        {
            if (m_RS232 != null)
            {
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
                m_RS232.DataReceived += new SerialDataReceivedEventHandler(RS232_DataReceived);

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

            m_State.IsConnected = true;
        }

        private void RS232_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Reads whatever bytes are waiting; a frame may arrive across several events, so
            // frames are handled only once the buffer ends with EOR.
            SerialPort port = sender as SerialPort;
            byte[] buffer = new byte[port.BytesToRead];
            port.Read(buffer, 0, buffer.Length);
            string data = System.Text.Encoding.ASCII.GetString(buffer);
            if(data.StartsWith("@"))
            {
                m_RecievedBuffer = data;
            }
            else
            {
                m_RecievedBuffer += data;
            }

            if (!m_RecievedBuffer.EndsWith(EOR.ToString()))
                return;

            Console.WriteLine("RS232_DataReceived:{0}", m_RecievedBuffer);
            // One read may hold several frames, such as an acknowledgement and the status that
            // follows it, so each frame is handled on its own.
            foreach (string frame in m_RecievedBuffer.Split(new[] { EOR }, StringSplitOptions.RemoveEmptyEntries))
            {
                data = frame;
                if (data.StartsWith("@008XR"))      //AE
                {
                    // Releases whichever send is waiting, queued or synchronous.
                    m_CommandExecuted.Set();
                }
                if (data.StartsWith("@024XR"))    //BB0
                {
                    // Chars 7 to 22 are 16 binary digits: "0000000000000001" gives ErrorCode 1,
                    // and with bit 0 set, XRayOn becomes true.
                    m_State.ErrorCode = Convert.ToInt32(data.Substring(7, 16), 2);
                    m_State.XRayOn = (m_State.ErrorCode & 0x1) > 0;
                }
                if (data.StartsWith("@017XR"))     //BB2
                {
                    // Three decimal digits are read from index 9 and from index 12: "160" and
                    // "025" give KV 160 and MA 2.5, since mA travels in tenths.
                    m_State.KV = Convert.ToInt32(data.Substring(9, 3));
                    m_State.MA = Convert.ToInt32(data.Substring(12, 3)) / 10.0f;
                }

                if (data.StartsWith("@188XR"))  //BB1
                {
                    // The text after the six-character prefix, up to its first line break, becomes
                    // Model.
                    using (StringReader reader = new StringReader(data.Substring(6, data.Length - 6)))
                    {
                        Model = reader.ReadLine();
                    }
                }
            }
        }

        /// <summary>
        /// Each RefreshState round sleeps 3 s itself, so with the 1 s pause a poll starts about
        /// every 4 s while the queue stays empty; queued commands push the next round back.
        /// </summary>
        private void AutoRefreshState(bool on)
        {
            m_IsAutoRefresh = on;
            if (on)
            {
                // Polls on a pool thread, a round at a time once the last one has drained, until
                // AutoRefreshState(false) clears the flag.
                System.Threading.ThreadPool.QueueUserWorkItem((o) =>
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

        public IKVMAConstraintValidator KVMAConstraintValidator
        {
            get { return m_KVMAConstraintValidator; }
        }

        public IXRaySourceState State
        {
            get { return m_State; }
            // The as cast turns any state that is not a CPXRaySourceState into null.
            protected set { m_State = value as CPXRaySourceState; OnPropChanged("State"); }
        }

        private void StartCommandProc()
        {
            Thread commandThread = new Thread(() =>
                {
                    while (true)
                    {
                        this.m_CommandEnqueue.WaitOne();
                        // Drains everything queued before waiting again, so commands queued while
                        // the event was already set are not left behind.
                        while (this.m_CommandQueue.Count > 0)
                        {
                            string cmd = string.Empty;
                            // The lock on SyncRoot pairs the count check with the dequeue, so
                            // StartExp or StopExp clearing the queue in between cannot make
                            // Dequeue throw on an empty queue.
                            lock (this.m_CommandQueue.SyncRoot)
                            {
                                if (this.m_CommandQueue.Count > 0)
                                {
                                    cmd = this.m_CommandQueue.Dequeue() as string;
                                }
                            }
                            if (string.IsNullOrEmpty(cmd))
                                continue;

                            lock (m_SendLocker)
                            {
                                if (SendData(cmd))
                                {
                                    // A missing acknowledgement is only logged after 2 s, and the
                                    // next command goes out anyway; a failed write pauses 1 s.
                                    if (!this.m_CommandExecuted.WaitOne(2000))
                                    {
                                        Console.WriteLine("Send command timeout:{0}", cmd);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Send command failed:{0}", cmd);
                                    System.Threading.Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                });
            commandThread.Name = "CommandProc";
            commandThread.IsBackground = true;
            commandThread.Start();
        }

        /// <summary>
        /// wait=true sends on the caller's thread, after any frame the sender thread has on the
        /// line, and blocks for up to 2 s. wait=false only queues the command for the sender thread.
        /// </summary>
        private void SendCommand(string data, bool wait = false)
        {
            if (wait)
            {
                lock (m_SendLocker)
                {
                    // An acknowledgement left from an earlier frame must not release this wait.
                    this.m_CommandExecuted.Reset();
                    if (SendData(data))
                    {
                        if (!this.m_CommandExecuted.WaitOne(2000))
                        {
                            Console.WriteLine("Send command timeout:{0}", data);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Send command failed:{0}", data);
                    }
                }
                return;
            }
            else
            {
                this.m_CommandQueue.Enqueue(data);
                this.m_CommandEnqueue.Set();
            }
        }

        /// <summary>
        /// Returns false when there is no port or when Write throws; true means the bytes were
        /// written, not that the device answered.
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
                byte[] temp = System.Text.Encoding.ASCII.GetBytes(data);
                CurrentCmdStr = data;
                m_RS232.Write(temp, 0, temp.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void SetKV(int kv)
        {
            // Only 60 to 160 kV is queued; for example, kv 90 becomes "@017RBC00090000S" followed
            // by EOR, with zeros in the mA digits.
            if (m_KVMAConstraintValidator.VerifyKV(kv))
            {
                SendCommand(string.Format("@017RBC00{0}000S{1}", kv.ToString("d3"), EOR), false);
                // Recorded once queued, before the device has answered.
                m_LastSettingKV = kv;
            }
            else
            {
                Console.WriteLine("KV is out of range.");
            }
        }

        public void SetMA(float ma)
        {
            // Checks against the last kV set here, or the reported KV if SetKV never succeeded. mA
            // goes out in tenths, truncated: 2.57 becomes 25, giving "@017RBC00000025S".
            if (m_LastSettingKV < 0)
            {
                m_LastSettingKV = m_State.KV;
            }
            if (m_KVMAConstraintValidator.Verify(m_LastSettingKV, ma))
            {
                SendCommand(string.Format("@017RBC00000{0}S{1}", ((int)(ma * 10)).ToString("d3"), EOR), false);
            }
            else
            {
                Console.WriteLine("MA is out of range.");
            }
        }

        public void SetExpTime(float time_second)
        {

            // Stores whole seconds in the validator only, truncating 2.9 to 2, and sends nothing
            // to the device.
            m_KVMAConstraintValidator.ToSetEXPTime = (int)time_second;
        }

        public void StartExp()
        {
            // Clearing the queue drops pending set and poll frames, so none of them goes out after
            // the exposure frame.
            m_ExpStarted = true;
            lock (this.m_CommandQueue.SyncRoot)
            {
                this.m_CommandQueue.Clear();
            }
            // The event is set here to wake the sender thread if it is blocked waiting on an old
            // command; the synchronous send below resets it before it writes.
            this.m_CommandExecuted.Set();

            // kV and mA come from the validator's ToSet values, not from SetKV or SetMA: ToSetKV
            // 120 and ToSetMA 1.5 give "@017RBC00120015S".
            SendCommand(string.Format("@017RBC00{0}{1}S{2}", this.m_KVMAConstraintValidator.ToSetKV.ToString("d3"), ((int)(this.m_KVMAConstraintValidator.ToSetMA * 10)).ToString("d3"), EOR), true);
        }

        public void StopExp()
        {
            lock (this.m_CommandQueue.SyncRoot)
            {
                this.m_CommandQueue.Clear();
            }
            this.m_CommandExecuted.Set();

            // Sends zeros for both, "@017RBC00000000S", and clears m_ExpStarted only after the
            // send returns or times out.
            SendCommand(string.Format("@017RBC00{0}{1}S{2}", 0.ToString("d3"), 0.ToString("d3"), EOR), true);
            m_ExpStarted = false;
        }

        public void SetFocusSize(int size)
        {
            //Nothing;
        }

        /// <summary>
        /// Blocks the caller for about 3 s: each query is queued, then a 1 s sleep spaces it from
        /// the next.
        /// </summary>
        public void RefreshState()
        {
            SendCommand("@009RBB0" + EOR.ToString());
            Thread.Sleep(1000);
            SendCommand("@009RBB1" + EOR.ToString());
            Thread.Sleep(1000);
            SendCommand("@009RBB2" + EOR.ToString());
            Thread.Sleep(1000);
        }

        private string m_Model = "YXLON";
        public string Model
        {
            get
            {
                return m_Model;
            }
            set
            {
                m_Model = value;
                OnPropChanged("Model");
            }
        }
    }
}
