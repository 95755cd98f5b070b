/*
 * Mirrors the native LSA counted string: byte lengths plus an unmanaged buffer pointer.
 */
using System;

namespace MibeRen.ADUserMgmt.Service
{
    public struct LsaString
    {
        public UInt16 Length;
        public UInt16 MaximumLength;
        public IntPtr Buffer;
    }
}
