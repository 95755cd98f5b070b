/*
 * Declares the COM interop interfaces through which managed code reads and writes Active Directory
 * objects via ADSI. IADs is dual, so calls go through vtable slots taken from declaration order,
 * while IADsUser is dispatch-only and each call is resolved by dispatch id. IADsLargeInteger
 * carries a 64 bit value as two halves; combining them as ((long)HighPart << 32) | (uint)LowPart
 * gives, for HighPart 1 and LowPart -1, 8589934591.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace ActiveDs 
{
    /// <summary>
    /// Inherits IADs, but COM interop lays out no inherited members, so this interface is bound
    /// through IDispatch: each call goes by its dispatch id, which must match the COM type library.
    /// </summary>
    [GuidAttribute("3E37E320-17E2-11CF-ABC4-02608C9E7553")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    [ComImportAttribute()]
    public interface IADsUser : IADs
    {
        /// <summary>
        /// Setting this only changes the local property cache; SetInfo must follow for the
        /// directory to see it.
        /// </summary>
        [DispId(0x0031)]  // IADsUser::PasswordExpirationDate dispid
        DateTime PasswordExpirationDate { [MethodImpl(MethodImplOptions.InternalCall)][DispId(0x0031)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(0x0031)][param: In] set; }
    }

    /// <summary>
    /// A 64 bit directory value, such as a USN, split into two 32 bit halves.
    /// </summary>
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [GuidAttribute("9068270B-0939-11D1-8BE1-00C04FD8D503")]
    [TypeLibTypeAttribute(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation)]
    [ComImportAttribute()]
    public interface IADsLargeInteger
    {
        [DispId(0x00000002)] // HighPart dispid
        int HighPart { [DispId(0x00000002)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(0x00000002)][param: In][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

        [DispId(0x00000003)] // LowPart dispid
        int LowPart { [DispId(0x00000003)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [DispId(0x00000003)][param: In][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
    }

    /// <summary>
    /// Because this is bound by vtable, member order must match the type library slot order;
    /// reordering or inserting members would invoke the wrong native method.
    /// </summary>
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsDual)]
    [GuidAttribute("FD8256D0-FD15-11CE-ABC4-02608C9E7553")]
    [TypeLibTypeAttribute(TypeLibTypeFlags.FNonExtensible |
           TypeLibTypeFlags.FDual | TypeLibTypeFlags.FOleAutomation)]
    [ComImportAttribute()]
    public interface IADs
    {
        [DispId(0x00010000)] // Name dispid
        string Name { [DispId(0x00010000)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        [DispId(0x00010001)] // Class dispid
        string Class { [DispId(0x00010001)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        [DispId(0x00010002)] // GUID dispid
        string GUID { [DispId(0x00010002)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        [DispId(0x00010003)] // ADsPath dispid
        string ADsPath { [DispId(0x00010003)][return: MarshalAs(UnmanagedType.BStr)][MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

        /// <summary>
        /// Parent and Schema have no dispid here; they are reached purely by their vtable position
        /// after ADsPath.
        /// </summary>
        string Parent { [return: MarshalAs(UnmanagedType.BStr)] get; }

        string Schema { [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Reloads the property cache from the directory, discarding any changes not yet written by
        /// SetInfo.
        /// </summary>
        void GetInfo();

        /// <summary>
        /// Commits cached changes made through Put or PutEx to the directory in one write.
        /// </summary>
        void SetInfo();

        /// <summary>
        /// Returns the VARIANT as object; a multi-valued attribute comes back as an array rather
        /// than a single value.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        object Get([In][MarshalAs(UnmanagedType.BStr)] string bstrName);

        void Put([In][MarshalAs(UnmanagedType.BStr)] string bstrName, [In][MarshalAs(UnmanagedType.Struct)] object vProp);

        /// <summary>
        /// Unlike Get, this returns an array even when the attribute holds one value.
        /// </summary>
        [DispId(0x00010008)] // GetEx dispid
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [TypeLibFunc((short)(TypeLibTypeFlags.FNonExtensible |
           TypeLibTypeFlags.FDispatchable))]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetEx([In][MarshalAs(UnmanagedType.BStr)] string PropertyName);

        [DispId(0x00010006)] // PutEx dispid
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [TypeLibFunc((short)(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable))]
        void PutEx(int ControlCode, [MarshalAs(UnmanagedType.BStr)] string Name, object value); //ControlCode = 1 - set control code,=3 - append, = 4 - remove

        /// <summary>
        /// Loads only the named properties into the cache; lnReserved must be zero.
        /// </summary>
        [DispId(0x00010007)] // GetInfoEx dispid
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [TypeLibFunc((short)(TypeLibTypeFlags.FNonExtensible |
           TypeLibTypeFlags.FDispatchable))]
        void GetInfoEx([In][MarshalAs(UnmanagedType.Struct)] object vProperties, [In] int lnReserved);
    }
}
