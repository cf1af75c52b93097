/*
 * Adds an ExpMode value to the source state; each set raises OnPropChanged with "ExpMode".
 */
namespace FENVOZO.XRaySource
{
    public partial class CPXRaySourceState
    {
        private int m_ExpMode;

        public int ExpMode
        {
            get { return m_ExpMode; }
            set { m_ExpMode = value;OnPropChanged("ExpMode"); }
        }
    }
}
