using System;
using System.ComponentModel;
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    /// <summary>
    /// State for CP tubes, which is also used by YXLONXRaySource. Every setter raises
    /// PropertyChanged.
    /// </summary>
    public class CPXRaySourceState : IXRaySourceState, INotifyPropertyChanged
    {
        private bool m_IsConnected;

        public bool IsConnected
        {
            get { return m_IsConnected; }
            set { m_IsConnected = value; OnPropChanged("IsConnected"); }
        }
        /// <summary>
        /// -1 means the KV has not been read yet.
        /// </summary>
        private int m_KV = -1;

        public int KV
        {
            get { return m_KV; }
            set { m_KV = value; OnPropChanged("KV"); }
        }
        private float m_MA;

        public float MA
        {
            get { return m_MA; }
            set { m_MA = value; OnPropChanged("MA"); }
        }
        private float m_ExpTime;

        public float ExpTime
        {
            get { return m_ExpTime; }
            set { m_ExpTime = value; OnPropChanged("ExpTime"); }
        }
        private bool m_XRayOn;

        public bool XRayOn
        {
            get { return m_XRayOn; }
            set { m_XRayOn = value; OnPropChanged("XRayOn"); }
        }
        private int m_StateCode;

        public int StateCode
        {
            get { return m_StateCode; }
            set { m_StateCode = value; OnPropChanged("StateCode"); }
        }
        private int m_WarningCode;

        public int WarningCode
        {
            get { return m_WarningCode; }
            set { m_WarningCode = value; OnPropChanged("WarningCode"); }
        }
        private int m_ErrorCode;

        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; OnPropChanged("ErrorCode"); }
        }
        private int m_BatteryV;

        public int BatteryV
        {
            get { return m_BatteryV; }
            set { m_BatteryV = value;OnPropChanged("BatteryV"); }
        }
        private int m_ExpMode;

        public int ExpMode
        {
            get { return m_ExpMode; }
            set { m_ExpMode = value;OnPropChanged("ExpMode"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event on the WPF dispatcher thread when an application exists. Invoke blocks
        /// the calling thread until the handlers finish.
        /// </summary>
        private void OnPropChanged(string pName)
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
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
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

        /// <summary>
        /// Always 0, because this state does not track focus size.
        /// </summary>
        public int FocusSize
        {
            get { return 0; }
        }
    }
}
