/*
 * Holds the values a YXLON source is to apply next and checks them. kV must lie between 60 and
 * 160, while the mA check accepts any value up to 5. Property changes are raised on the calling
 * thread, with no dispatcher marshalling.
 */
using System.ComponentModel;
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    public class YXLONKVMAConstraintValidator : IKVMAConstraintValidator, INotifyPropertyChanged
    {
        public int KVMin
        {
            get { return 60; }
        }

        public int KVMax
        {
            get { return 160; }
        }

        private float m_MAMin;
        public float MAMin
        {
            get { return m_MAMin; }
            set { m_MAMin = value; OnPropChanged("MAMin"); }
        }

        private float m_MAMax;
        public float MAMax
        {
            get { return m_MAMax; }
            set { m_MAMax = value; OnPropChanged("MAMax"); }
        }

        /// <summary>
        /// Starts negative, as do ToSetMA and ToSetEXPTime, until a caller assigns values.
        /// </summary>
        private int m_ToSetKV = -60;

        public int ToSetKV
        {
            get { return m_ToSetKV; }
            // Calls Verify and discards the result; its only lasting effect is setting MAMax to 5.
            set { m_ToSetKV = value; Verify(value, m_ToSetMA); OnPropChanged("ToSetKV"); }
        }

        private float m_ToSetMA = -0.1f;
        public float ToSetMA
        {
            get { return m_ToSetMA; }
            set { m_ToSetMA = value; OnPropChanged("ToSetMA"); }
        }

        /// <summary>
        /// Ignores kv and MAMin: ma 5.0 passes and 5.1 fails at any kV, even one outside 60 to 160.
        /// Each call also writes MAMax as 5, raising its notification every time.
        /// </summary>
        public bool Verify(int kv, float ma)
        {
            MAMax = 5f;
            return ma <= 5f;
        }

        public bool VerifyKV(int kv)
        {
            return kv >= KVMin && kv <= KVMax;
        }

        private int m_ToSetEXPTime = -10;

        public int ToSetEXPTime
        {
            get { return m_ToSetEXPTime; }
            set { m_ToSetEXPTime = value; OnPropChanged("ToSetEXPTime"); }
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
        /// Focus size is not tracked: reads return 0 and writes are dropped.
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

        public bool Verify(int kv, float ma, int focusSize)
        {
            return Verify(kv, ma);
        }
    }
}
