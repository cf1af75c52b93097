// Stand-in X-ray tube (a device, which is not rebuilt). It answers one tube protocol on a
// pseudo-terminal in the formats the drivers parse, and keeps kV, mA, time and X-rays on/off as
// the driver's commands set them; every query is answered from that state. Only the model is a
// fixed string.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TubeStandIn
{
    public class Tube
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const char EOR = (char)0x1A;

        private string m_Protocol;
        private string m_Model;
        private int m_Master = -1;
        private int m_Slave = -1;

        /// <summary>
        /// Protocol is CP, GULMAY, ICM or YXLON; model is what the tube reports (for CP, CP160B or
        /// CP120B, which picks the driver's validator).
        /// </summary>
        public Tube(string protocol, string model)
        {
            m_Protocol = protocol.ToUpperInvariant();
            m_Model = model ?? (m_Protocol == "CP" ? "CP160B" : m_Protocol + "-STANDIN");
        }

        /// <summary>
        /// Held in the protocol's own units, as the commands send them.
        /// </summary>
        private int m_KV;
        public int KV
        {
            get { return m_KV; }
            private set { m_KV = value; }
        }

        private int m_MA;
        public int MA
        {
            get { return m_MA; }
            private set { m_MA = value; }
        }

        private int m_Time;
        public int Time
        {
            get { return m_Time; }
            private set { m_Time = value; }
        }

        private bool m_XRayOn;
        public bool XRayOn
        {
            get { return m_XRayOn; }
            private set { m_XRayOn = value; }
        }

        /// <summary>
        /// How long the tube takes over each answer, in milliseconds; 0 by default.
        /// </summary>
        private int m_ReplyDelay;
        public int ReplyDelay
        {
            get { return m_ReplyDelay; }
            set { m_ReplyDelay = value; }
        }

        /// <summary>
        /// Opens the pseudo-terminal pair, starts answering and returns the slave's path: the port
        /// to give the driver.
        /// </summary>
        public string Open()
        {
            m_Master = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_Master < 0 || grantpt(m_Master) != 0 || unlockpt(m_Master) != 0)
            {
                throw new InvalidOperationException("Can't open a pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            string path = Marshal.PtrToStringAnsi(ptsname(m_Master));
            // One slave descriptor stays open, so reads of the master block between clients
            // instead of failing with EIO.
            m_Slave = open(path, O_RDWR | O_NOCTTY);
            Thread th = new Thread(Serve);
            th.IsBackground = true;
            th.Name = "TubeStandIn";
            th.Start();
            return path;
        }

        private void Serve()
        {
            byte[] buffer = new byte[256];
            List<byte> frame = new List<byte>();
            while (true)
            {
                long n = (long)read(m_Master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    frame.Add(buffer[i]);
                    if (FrameEnds(frame))
                    {
                        Answer(frame);
                        frame.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// CP and GULMAY commands end in CR or LF, YXLON's in 0x1A; an ICM frame is the text, its
        /// checksum byte and CR, so a CR only ends it where the byte before it is the checksum.
        /// </summary>
        private bool FrameEnds(List<byte> frame)
        {
            byte last = frame[frame.Count - 1];
            if (m_Protocol == "YXLON")
            {
                return last == EOR;
            }
            if (m_Protocol == "ICM")
            {
                return last == '\r' && frame.Count >= 2
                    && frame[frame.Count - 2] == Checksum(frame.GetRange(0, frame.Count - 2).ToArray());
            }
            return last == '\r' || last == '\n';
        }

        private static byte Checksum(byte[] text)
        {
            int sum = 0;
            foreach (byte b in text)
            {
                sum += b;
            }
            return (byte)sum;
        }

        private void Answer(List<byte> frame)
        {
            int textLength = frame.Count - (m_Protocol == "ICM" ? 2 : 1);
            string cmd = Encoding.ASCII.GetString(frame.ToArray(), 0, textLength);
            if (cmd.Length == 0)
            {
                return;
            }
            string reply;
            switch (m_Protocol)
            {
                case "CP":
                    reply = AnswerCP(cmd);
                    break;
                case "GULMAY":
                    reply = AnswerGulmay(cmd);
                    break;
                case "ICM":
                    reply = AnswerICM(cmd);
                    break;
                default:
                    reply = AnswerYxlon(cmd);
                    break;
            }
            if (reply == null)
            {
                return;
            }
            Thread.Sleep(ReplyDelay);
            List<byte> data = new List<byte>(Encoding.ASCII.GetBytes(reply));
            if (m_Protocol == "ICM")
            {
                data.Add(Checksum(data.ToArray()));
            }
            if (m_Protocol != "YXLON")
            {
                data.Add((byte)'\r');
            }
            write(m_Master, data.ToArray(), (IntPtr)data.Count);
        }

        /// <summary>
        /// kV in kV, mA in microamps, time in seconds.
        /// </summary>
        private string AnswerCP(string cmd)
        {
            switch (cmd)
            {
                case "#NEWOP":
                case "#CSTOFF":
                    return "!" + cmd.Substring(1);
                case "#START":
                case "#STOP":
                    XRayOn = cmd == "#START";
                    return "!" + cmd.Substring(1);
                case "?TYPE":
                    return "!TYPE " + m_Model;
                case "?GS":
                    return "!SW" + (XRayOn ? 0x08 : 0).ToString("X4");
                case "?GE":
                    return "!EW0000";
                case "?GA":
                    return "!AB0000";
                case "?KV":
                    return "!KV" + KV.ToString("d3");
                case "?MA":
                    return "!MA" + MA.ToString("d4");
                case "?TI":
                    return "!TI" + Time.ToString("d3");
            }
            if (cmd.StartsWith("#KV"))
            {
                KV = int.Parse(cmd.Substring(3));
                return "!KV" + KV.ToString("d3");
            }
            if (cmd.StartsWith("#MA"))
            {
                MA = int.Parse(cmd.Substring(3));
                return "!MA" + MA.ToString("d4");
            }
            if (cmd.StartsWith("#TI"))
            {
                Time = int.Parse(cmd.Substring(3));
                return "!TI" + Time.ToString("d3");
            }
            return null;
        }

        /// <summary>
        /// kV in kV, mA in tenths, time in minutes.
        /// </summary>
        private string AnswerGulmay(string cmd)
        {
            switch (cmd)
            {
                case "?V":
                    return "?V" + KV.ToString("d3");
                case "?I":
                    return "?I" + MA.ToString("d3");
                case "?T":
                    return "?T" + Time.ToString("d3");
                case "?M":
                    return XRayOn ? "?M004" : "?M000";
                case "?E":
                    return "?E";
                case "!X":
                case "!O":
                    XRayOn = cmd == "!X";
                    return cmd;
            }
            if (cmd.StartsWith("!V"))
            {
                KV = int.Parse(cmd.Substring(2));
            }
            else if (cmd.StartsWith("!I"))
            {
                MA = int.Parse(cmd.Substring(2));
            }
            else if (cmd.StartsWith("!T"))
            {
                Time = int.Parse(cmd.Substring(2));
            }
            else if (!cmd.StartsWith("!P"))
            {
                return null;
            }
            return cmd.Substring(0, 2);
        }

        /// <summary>
        /// kV in kV, mA in whole units, time in minutes; ?SE reports them in the same units.
        /// </summary>
        private string AnswerICM(string cmd)
        {
            switch (cmd)
            {
                case "?MD":
                    return "!MD" + m_Model;
                case "#ON":
                case "#OF":
                    XRayOn = cmd == "#ON";
                    return "!" + cmd.Substring(1);
                case "?ST":
                    return "!ST" + (XRayOn ? "01" : "00");
                case "?SE":
                    return "!SE" + KV.ToString("d3") + MA.ToString("d3") + Time.ToString("d3");
            }
            if (cmd.StartsWith("#kV"))
            {
                KV = int.Parse(cmd.Substring(3));
                return "!KV";
            }
            if (cmd.StartsWith("#MA"))
            {
                MA = int.Parse(cmd.Substring(3));
                return "!MA";
            }
            if (cmd.StartsWith("#TP"))
            {
                Time = int.Parse(cmd.Substring(3));
                return "!TP";
            }
            return null;
        }

        /// <summary>
        /// kV in kV, mA in tenths. A frame is "@", its total length in 3 digits, the body and 0x1A.
        /// Every command is acknowledged; a poll's data frame follows its acknowledgement.
        /// </summary>
        private string AnswerYxlon(string cmd)
        {
            string ack = YxlonFrame("XR0");
            switch (cmd)
            {
                case "@009RBB0":
                    return ack + YxlonFrame("XR0" + Convert.ToString(XRayOn ? 1 : 0, 2).PadLeft(16, '0'));
                case "@009RBB1":
                    return ack + YxlonFrame(("XR" + m_Model + "\r\n").PadRight(183));
                case "@009RBB2":
                    return ack + YxlonFrame("XR000" + KV.ToString("d3") + MA.ToString("d3") + "0");
            }
            if (cmd.StartsWith("@017RBC00") && cmd.Length == 16)
            {
                // A 000 field keeps that value; both 000 switch X-rays off, both set switch them on.
                int kv = int.Parse(cmd.Substring(9, 3));
                int ma = int.Parse(cmd.Substring(12, 3));
                KV = kv > 0 ? kv : KV;
                MA = ma > 0 ? ma : MA;
                if (kv == 0 && ma == 0)
                {
                    XRayOn = false;
                }
                else if (kv > 0 && ma > 0)
                {
                    XRayOn = true;
                }
                return ack;
            }
            return null;
        }

        private static string YxlonFrame(string body)
        {
            return "@" + (body.Length + 5).ToString("d3") + body + EOR;
        }
    }
}
