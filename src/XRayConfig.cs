/*
 * Keeps the X-ray source setup in an XML file. Each XRayInfo entry names a driver type and the
 * serial settings to open it with, and the XRayConfig singleton loads the file and tracks which
 * entry is current. On first use, Load writes three default entries if the file is missing, reads
 * the file, and resolves the current entry by name. Create on an entry loads its driver type and
 * opens it.
 */
using System;
using System.IO;
using System.Xml;
using ImageAS.Configurations;
using ImageAS.Utilities;

namespace FENVOZO.XRaySource
{
    public class XRayInfo : GenericNode
    {
        public XRayInfo()
        {

        }

        public XRayInfo(string name)
            : base(name)
        {

        }

        public XRayInfo(XmlNode node)
            : base(node)
        {

        }

        /// <summary>
        /// Loads the type named by AssemblyName and ClassFullName, takes it as IXRaySource through
        /// an as cast, and runs Initialize before returning it. The int settings are cast straight
        /// to enums, so the defaults Parity 0 and StopBits 1 give Parity.None and StopBits.One.
        /// </summary>
        public IXRaySource Create()
        {
            IXRaySource rslt = Utility.LoadObject(m_AssemblyName, m_ClassFullName) as IXRaySource;
            rslt.Initialize(m_ComunicationPort, m_BaudRate, (System.IO.Ports.Parity)m_Parity, m_DataBits, (System.IO.Ports.StopBits)m_StopBits); 
            return rslt;
        }

        #region Generic Info
        /// <summary>
        /// The initializers give COM2 at 38400 baud, unlike the COM1 entries Load writes; they
        /// apply wherever a value is not assigned afterwards.
        /// </summary>
        private string m_ClassFullName = "FENVOZO.XRaySource.CPXRaySource";
        public string ClassFullName
        {
            get { return m_ClassFullName; }
            set { m_ClassFullName = value; }
        }

        private string m_AssemblyName = "FENVOZO.XRaySource";
        public string AssemblyName
        {
            get { return m_AssemblyName; }
            set { m_AssemblyName = value; }
        }

        private string m_ComunicationPort = "COM2";
        public string ComunicationPort
        {
            get { return m_ComunicationPort; }
            set { m_ComunicationPort = value; }
        }

        private int m_BaudRate = 38400;
        public int BaudRate
        {
            get { return m_BaudRate; }
            set { m_BaudRate = value; }
        }

        /// <summary>
        /// Kept as an int and cast in Create, so it must be a System.IO.Ports.Parity number: 0
        /// None, 1 Odd, 2 Even, 3 Mark, 4 Space.
        /// </summary>
        private int m_Parity = 0;
        public int Parity
        {
            get { return m_Parity; }
            set { m_Parity = value; }
        }

        
        private int m_DataBits = 8;
        public int DataBits
        {
            get { return m_DataBits; }
            set { m_DataBits = value; }
        }

        /// <summary>
        /// Cast in Create to System.IO.Ports.StopBits: 0 None, 1 One, 2 Two, 3 OnePointFive.
        /// </summary>
        private int m_StopBits = 1;
        public int StopBits
        {
            get { return m_StopBits; }
            set { m_StopBits = value; }
        }

        private string m_DisplayStr = "CP XRAY SOURCE";
        public String DisplayStr
        {
            get { return m_DisplayStr; }
            set
            {
                m_DisplayStr = value;
            }
        }
        #endregion //Generic Info
    }

    public class XRayConfig : Configuration
    {
        private static XRayConfig m_Instance = null;
        private static object locker = new object();
        private XRayConfig() { }
        [DontParseAttribute]
        public static XRayConfig Instance
        {
            get
            {
                // Every read takes the lock, so only one instance is built and its Load has
                // finished before any caller gets it.
                lock (locker)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new XRayConfig();
                        m_Instance.Load();
                    }
                }
                
                return m_Instance;
            }
        }

        protected override string ConfigurationFile
        {
            // The file sits in the folder Utility.GetConfigFilePath returns, joined with a
            // backslash.
            get { return string.Format("{0}\\XRayConfig.xml", Utility.GetConfigFilePath()); }
        }

        /// <summary>
        /// The default name matches the first entry Load writes when the file is missing.
        /// </summary>
        private string m_CurrentXRaySourceName = "CP";
        public string CurrentXRaySourceName
        {
            get { return m_CurrentXRaySourceName; }
            // Setting the name also resolves the matching entry. If no entry has that name, the
            // name stays and CurrentXRayInfo becomes null.
            set
            {
                m_CurrentXRaySourceName = value;
                OnPropertyChanged("CurrentXRaySourceName");
                CurrentXRayInfo = FindNode(value) as XRayInfo;
            }
        }

        private XRayInfo m_CurrentXRayInfo;
        [DontParseAttribute]
        public XRayInfo CurrentXRayInfo
        {
            get { return m_CurrentXRayInfo; }
            set
            {
                m_CurrentXRayInfo = value;
                OnPropertyChanged("CurrentXRayInfo");
                // Keeps the name in sync with the chosen entry, if there is one. The field is
                // written directly so the name setter does not run again and loop.
                if (value != null)
                {
                    m_CurrentXRaySourceName = value.Name;
                }
            }
        }

        /// <summary>
        /// If the file is missing, entries named CP, YXLON and PPX160 are built on a separate
        /// instance and saved. All use COM1 with 8 data bits, 1 stop bit and no parity, at 9600
        /// baud except PPX160 at 19200. base.Load then reads the file into this instance, so the
        /// defaults reach it only through the saved file.
        /// </summary>
        public override void Load()
        {
            if (!File.Exists(ConfigurationFile))
            {
                XRayConfig defcfg = new XRayConfig();
                XRayInfo cpc = new XRayInfo("CP");
                cpc.ClassFullName = "FENVOZO.XRaySource.CPXRaySource";
                cpc.AssemblyName = "FENVOZO.XRaySource";
                cpc.ComunicationPort = "COM1";
                cpc.BaudRate = 9600;
                cpc.DataBits = 8;
                cpc.StopBits = 1;
                cpc.Parity = 0;
                cpc.DisplayStr = "CP";

                XRayInfo yxlon = new XRayInfo("YXLON");
                yxlon.ClassFullName = "FENVOZO.XRaySource.YXLONXRaySource";
                yxlon.AssemblyName = "FENVOZO.XRaySource";
                yxlon.ComunicationPort = "COM1";
                yxlon.BaudRate = 9600;
                yxlon.DataBits = 8;
                yxlon.StopBits = 1;
                yxlon.Parity = 0;
                yxlon.DisplayStr = "YXLON";

                XRayInfo ppx160 = new XRayInfo("PPX160");
                ppx160.ClassFullName = "FENVOZO.XRaySource.PPX160XRaySource";
                ppx160.AssemblyName = "FENVOZO.XRaySource";
                ppx160.ComunicationPort = "COM1";
                ppx160.BaudRate = 19200;
                ppx160.DataBits = 8;
                ppx160.StopBits = 1;
                ppx160.Parity = 0;
                ppx160.DisplayStr = "PPX160";

                defcfg.SubNodes.Add(cpc);
                defcfg.SubNodes.Add(yxlon);
                defcfg.SubNodes.Add(ppx160);
                defcfg.Save();
            }

            base.Load();
            // Uses whatever m_CurrentXRaySourceName holds after base.Load, which is "CP" unless
            // the load changed it.
            this.CurrentXRayInfo = FindNode(m_CurrentXRaySourceName) as XRayInfo;
        }
    }
}
