using System.Runtime.InteropServices;

namespace VBARuntime.Util {
    //typedef struct tagVARIANT {
    //    VARTYPE vt;
    //    WORD wReserved1;
    //    WORD wReserved2;
    //    WORD wReserved3;
    //    ULONG_PTR VARIANT_NAME_3;
    //} VARIANT;
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct COM_VARIANT {
        /// <summary>
        /// Field order and sizes must match the native layout because this struct is marshaled
        /// sequentially.
        /// </summary>
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        /// <summary>
        /// Declared as a 64-bit field, so the struct is 16 bytes on both 32- and 64-bit processes.
        /// </summary>
        public ulong VARIANT_NAME_3;
    }
}
