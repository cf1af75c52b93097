/*
 * Declares the contracts the X-ray source drivers fill: a validator that holds the values to apply
 * next and checks kV and mA against limits, a read-only state view, and the source itself. A
 * source is opened with serial port settings through Initialize, then driven by set, exposure and
 * refresh calls, with State reporting what the device returned.
 */
using System.IO.Ports;

namespace FENVOZO.XRaySource
{
    public interface IKVMAConstraintValidator
    {
        int ToSetFocusSize { get; set; }

        int ToSetKV { get; set; }

        float ToSetMA { get; set; }

        int ToSetEXPTime { get; set; }

        bool Verify(int kv, float ma);
        bool Verify(int kv, float ma, int focusSize);

        bool VerifyKV(int kv);
    }

    public interface IXRaySourceState
    {
        bool IsConnected { get; }

        int KV { get; }

        float MA { get; }

        float ExpTime { get; }

        bool XRayOn { get; }

        int FocusSize { get; }

        int StateCode { get; }

        int WarningCode { get; }

        int ErrorCode { get; }
    }
    public interface IXRaySource
    {
        void Initialize(string com, int baudRate, Parity p, int dataBits, StopBits stopbits);

        IKVMAConstraintValidator KVMAConstraintValidator { get; }

        IXRaySourceState State { get; }

        void SetKV(int kv);

        void SetMA(float ma);

        void SetExpTime(float time_second);

        void StartExp();

        void StopExp();

        void SetFocusSize(int size);

        void RefreshState();

        string Model { get; }
    }
}
