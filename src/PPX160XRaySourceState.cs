/*
 * Holds the last readings of a PPX160 source as bindable properties. Each setter stores the value
 * and raises PropertyChanged even when the value is unchanged, marshalled to the WPF dispatcher in
 * the same way as the PPX160 validator. The setters are public although IXRaySourceState has only
 * getters, so code writing readings needs the concrete type while readers can use the interface.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    public class PPX160XRaySourceState : IXRaySourceState, INotifyPropertyChanged
    {
        private bool m_IsConnected;

        public bool IsConnected
        {
            get { return m_IsConnected; }
            set { m_IsConnected = value; OnPropChanged("IsConnected"); }
        }
        /// <summary>
        /// Starts at -1, unlike the other numbers, which start at 0, so KV stays negative until a
        /// reading is stored.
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
        /// <summary>
        /// BatteryV, ExpMode, OilTemperature, ErrorMsg and Information lie outside IXRaySourceState
        /// and are reached only through this class.
        /// </summary>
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
        /// A set on a worker thread blocks in Dispatcher.Invoke until the UI thread has run the
        /// handlers; a set already on that thread, or with no Application, raises at once.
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
        /// Focus size is not reported: always 0, with no backing field and no notification.
        /// </summary>
        public int FocusSize
        {
            get { return 0; }
        }
        private float m_OilTemperature;

        public float OilTemperature
        {
            get { return m_OilTemperature; }
            set { m_OilTemperature = value; OnPropChanged("OilTemperature"); }
        }
        /// <summary>
        /// The string values start null and stay null until set.
        /// </summary>
        private string m_ErrorMsg;

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; OnPropChanged("ErrorMsg"); }
        }
        private string m_Information;

        public string Information
        {
            get { return m_Information; }
            set { m_Information = value; OnPropChanged("Information"); }
        }
    }
}
