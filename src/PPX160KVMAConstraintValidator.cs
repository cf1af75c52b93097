/*
 * Holds the values a PPX160 source is to apply next and checks kV and mA against limits. kV is
 * fixed at 0 to 999, while the mA bounds can be changed at run time. Every property set raises
 * PropertyChanged, moved to the WPF dispatcher thread when one exists, so bound views can show the
 * pending values. Focus size is not handled.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    public class PPX160KVMAConstraintValidator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed bounds with no setter, so only the mA limits can be tuned; VerifyKV and Verify
        /// both test them inclusively.
        /// </summary>
        public int KVMin
        {
            get { return 0; }
        }

        public int KVMax
        {
            get { return 999; }
        }

        private float m_MAMin;
        public float MAMin
        {
            get { return m_MAMin; }
            set { m_MAMin = value; OnPropChanged("MAMin"); }
        }

        /// <summary>
        /// With MAMin at 0, the default mA range is 0 to 9999 until a setter narrows it.
        /// </summary>
        private float m_MAMax = 9999;
        public float MAMax
        {
            get { return m_MAMax; }
            set { m_MAMax = value; OnPropChanged("MAMax"); }
        }

        private int m_ToSetKV;

        public int ToSetKV
        {
            get { return m_ToSetKV; }
            set { m_ToSetKV = value; OnPropChanged("ToSetKV"); }
        }

        private float m_ToSetMA;
        public float ToSetMA
        {
            get { return m_ToSetMA; }
            set { m_ToSetMA = value; OnPropChanged("ToSetMA"); }
        }

        /// <summary>
        /// Not part of IKVMAConstraintValidator; reachable only through the concrete type.
        /// </summary>
        private int m_ToSetInterExpTime;
        public int ToSetInterExpTime
        {
            get { return m_ToSetInterExpTime; }
            set { m_ToSetInterExpTime = value; OnPropChanged("ToSetInterExpTime"); }
        }

        /// <summary>
        /// Both limits are inclusive: under the defaults kv 160 with ma 2.5 passes, while kv 1000
        /// or ma -0.5 fails.
        /// </summary>
        public bool Verify(int kv, float ma)
        {
            return (ma <= this.MAMax && ma >= this.MAMin) && (kv >= this.KVMin && kv <= this.KVMax);
        }

        public bool VerifyKV(int kv)
        {
            return kv >= KVMin && kv <= KVMax;
        }
        public bool VerifyMA(float ma)
        {
            return (ma <= this.MAMax && ma >= this.MAMin);
        }

        private int m_ToSetEXPTime;

        public int ToSetEXPTime
        {
            get { return m_ToSetEXPTime; }
            set { m_ToSetEXPTime = value; OnPropChanged("ToSetEXPTime"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With an Application present, raises the event directly on the dispatcher thread, or
        /// through a blocking Dispatcher.Invoke from any other thread, so the setter waits until
        /// handlers finish; without one, as in a console host, it raises on the caller's thread.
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
        /// Focus size is not tracked: reads always return 0 and writes are dropped, with no
        /// notification.
        /// </summary>
        public int ToSetFocusSize
        {
            get
            {
                return 0;
            }
            set
            {
                 
            }
        }

        /// <summary>
        /// focusSize plays no part; only the kV and mA limits decide.
        /// </summary>
        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }
}
