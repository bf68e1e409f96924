/*
 * Declares cdecl P/Invoke bindings to esdk_native.dll, plus the structs and callback delegate
 * types they exchange. esdk_initialize takes a key structure of callback pointers, a state
 * directory and a partner token, each byte array with an explicit length, and returns an opaque
 * handle through sdkOut. Every other import takes that handle as its first argument. The status
 * and event reads write into a caller buffer of size cap and report a size through required.
 */
using System;
using System.Runtime.InteropServices;

namespace DrareNo
{
    public static class EsdkNative
    {
        /// <summary>
        /// Status codes, returned as int by the imports and callbacks; ESDK_OK is zero.
        /// </summary>
        public const int ESDK_OK = 0;
        public const int ESDK_INVALID_INPUT = 1;
        public const int ESDK_SDK_ERROR = 2;
        public const int ESDK_BUFFER_TOO_SMALL = 3;
        public const int ESDK_NO_EVENT = 4;
        public const int ESDK_UNAVAILABLE = 5;
        /// <summary>
        /// Security level values, a separate set that reuses 0 to 2, so a number's meaning depends
        /// on which call returned it.
        /// </summary>
        public const int ESDK_SOFTWARE = 0;
        public const int ESDK_OS_PROTECTED = 1;
        public const int ESDK_HARDWARE_BACKED = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct EsdkKeyV1
        {
            /// <summary>
            /// Each IntPtr field below holds a native function pointer matching a delegate type
            /// declared later; any delegate behind such a pointer must stay reachable while native
            /// code may call it.
            /// </summary>
            public uint abi_version;
            public IntPtr ctx;
            public IntPtr public_key_spki;
            public IntPtr sign_message;
            public IntPtr security_level;
            public IntPtr release;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EsdkDnsV1
        {
            /// <summary>
            /// ByValArray with SizeConst 16 needs an array of exactly 16 bytes when marshalling,
            /// enough for an IPv6 address.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] address;
            public uint scope_id;
            public ushort port;
            public byte family;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EsdkNetworkV1
        {
            public byte available;
            public byte has_identity;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] identity;
            /// <summary>
            /// UIntPtr matches the native size_t width.
            /// </summary>
            public UIntPtr dns_count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public EsdkDnsV1[] dns;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int PublicKeySpkiFn(IntPtr ctx, IntPtr outBuf, UIntPtr cap, out UIntPtr len);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SignMessageFn(IntPtr ctx, IntPtr msg, UIntPtr len, IntPtr outBuf, UIntPtr cap, out UIntPtr actual);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SecurityLevelFn(IntPtr ctx);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ReleaseFn(IntPtr ctx);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_initialize(ref EsdkKeyV1 key, byte[] state_dir, UIntPtr state_dir_len, byte[] partner_token, UIntPtr partner_token_len, out IntPtr sdkOut);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_start(IntPtr sdk);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_stop(IntPtr sdk);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_network_update(IntPtr sdk, ref EsdkNetworkV1 net);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_status_json(IntPtr sdk, byte[] buf, UIntPtr cap, out UIntPtr required);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_events_next(IntPtr sdk, byte[] buf, UIntPtr cap, out UIntPtr required);

        [DllImport("esdk_native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int esdk_destroy(IntPtr sdk);
    }
}
