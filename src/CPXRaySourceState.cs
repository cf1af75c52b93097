/*
 * Holds the latest readings parsed from the controller's replies and raises PropertyChanged with
 * the property's name on every set, even when the value is unchanged, so bound views refresh on
 * each poll. Most values are written from the serial receive handler, so handlers run on that
 * thread.
 */
using System.ComponentModel;

namespace FENVOZO.XRaySource
{
    public partial class CPXRaySourceState : IXRaySourceState, INotifyPropertyChanged
    {
        /// <summary>
        /// Set true by Initialize only after the model query succeeds.
        /// </summary>
        bool m_IsConnected;
        public bool IsConnected
        {
            get { return m_IsConnected; }
            set
            {
                m_IsConnected = value;
                OnPropChanged("IsConnected");
            }
        }

        /// <summary>
        /// -1 until the first !KV reply; when no SetKV has been made, SetMA checks mA against this,
        /// so on the 120 kV model -1 falls under the 1.5 mA limit.
        /// </summary>
        int m_KV = -1;
        public int KV
        {
            get { return m_KV; }
            set
            {
                m_KV = value;
                OnPropChanged("KV");
            }
        }

        /// <summary>
        /// In mA, from a reply in thousandths: !MA0500 stores 0.5.
        /// </summary>
        float m_MA;
        public float MA
        {
            get { return m_MA; }
            set
            {
                m_MA = value;
                OnPropChanged("MA");
            }
        }

        float m_ExpTime;
        public float ExpTime
        {
            get { return m_ExpTime; }
            set
            {
                m_ExpTime = value;
                OnPropChanged("ExpTime");
            }
        }

        /// <summary>
        /// Taken from bit 0x08 of StateCode on each !SW reply.
        /// </summary>
        bool m_XRayOn;
        public bool XRayOn
        {
            get { return m_XRayOn; }
            set
            {
                m_XRayOn = value;
                OnPropChanged("XRayOn");
            }
        }

        /// <summary>
        /// Raw status word from four hex digits of a !SW reply.
        /// </summary>
        int m_StateCode;
        public int StateCode
        {
            get { return m_StateCode; }
            set
            {
                m_StateCode = value;
                OnPropChanged("StateCode");
            }
        }

        int m_WarningCode;
        public int WarningCode
        {
            get { return m_WarningCode; }
            set
            {
                m_WarningCode = value;
                OnPropChanged("WarningCode");
            }
        }

        int m_ErrorCode;
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set
            {
                m_ErrorCode = value;
                OnPropChanged("ErrorCode");
            }
        }

        string m_ErrorCodeStr;
        public string ErrorCodeStr
        {
            get { return m_ErrorCodeStr; }
            set
            {
                m_ErrorCodeStr = value;
                OnPropChanged("ErrorCodeStr");
            }
        }

        /// <summary>
        /// Whole value from two digits of a !MVB reply.
        /// </summary>
        int m_BatteryV;
        public int BatteryV
        {
            get { return m_BatteryV; }
            set
            {
                m_BatteryV = value;
                OnPropChanged("BatteryV");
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

        /// <summary>
        /// Always 0, since focus size is not tracked.
        /// </summary>
        public int FocusSize
        {
            get { return 0; }
        }
    }
}
