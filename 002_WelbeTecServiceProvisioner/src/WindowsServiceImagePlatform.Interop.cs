/*
 * Declares the COM interop surface and native struct layouts for the nested native backend, plus
 * the internal interfaces through which WMI process rows are read. The task and enumerator
 * interfaces use PreserveSig, so each call returns its HRESULT as an int instead of throwing.
 * String and object results come back as raw nint pointers that the marshaler does not convert.
 * The WMI interfaces are late-bound, so they depend on fixed dispatch ids rather than member
 * names. The enums give fixed numeric values to enumeration steps, WMI fields, authorities and
 * task mutations.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace WelbeTec.Service.Provisioner;

internal sealed partial class WindowsServiceImagePlatform : IServiceImagePlatform, IDisposable
{
    private sealed partial class NativeBackend : IBackend, IDisposable
    {
        /// <summary>
        /// A dual interface is called by vtable slot, so these members must stay in this exact
        /// order; removing or reordering one would shift Stop and every later call onto the wrong
        /// native method.
        /// </summary>
        [ComImport]
        [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IRegisteredTaskStop
        {
            [PreserveSig] int get_Name(out nint value);
            [PreserveSig] int get_Path(out nint value);
            [PreserveSig] int get_State(out int value);
            [PreserveSig] int get_Enabled(out short value);
            [PreserveSig] int put_Enabled(short value);
            /// <summary>
            /// The parameters are a VARIANT passed by value, which x64 and arm64 pass by reference;
            /// null passes an empty one.
            /// </summary>
            [PreserveSig] int Run([MarshalAs(UnmanagedType.Struct)] object? parameters, out nint value);
            [PreserveSig] int RunEx([MarshalAs(UnmanagedType.Struct)] object? parameters, int flags, int session, nint user, out nint value);
            [PreserveSig] int GetInstances(int flags, out nint value);
            [PreserveSig] int get_LastRunTime(out double value);
            [PreserveSig] int get_LastTaskResult(out int value);
            [PreserveSig] int get_NumberOfMissedRuns(out int value);
            [PreserveSig] int get_NextRunTime(out double value);
            [PreserveSig] int get_Definition(out nint value);
            [PreserveSig] int get_Xml(out nint value);
            [PreserveSig] int GetSecurityDescriptor(int information, out nint value);
            [PreserveSig] int SetSecurityDescriptor(nint descriptor, int flags);
            /// <summary>
            /// The return value is the HRESULT, where a negative value means failure.
            /// </summary>
            [PreserveSig] int Stop(int flags);
        }

        /// <summary>
        /// The field order and sizes make up the sequential native layout; the nint members are
        /// pointer-sized, so one declaration serves both 32- and 64-bit processes.
        /// </summary>
        private struct ServiceConfig
        {
            public uint Type;
            public uint Start;
            public uint Error;
            public nint Binary;
            public nint Group;
            public uint Tag;
            public nint Dependencies;
            public nint Account;
            public nint Display;
        }

        /// <summary>
        /// Nine 32-bit fields in declaration order; adding, removing or reordering any of them
        /// breaks the layout that the native call fills.
        /// </summary>
        private struct ServiceStatus
        {
            public uint Type;
            public uint State;
            public uint Accepted;
            public uint Win32Exit;
            public uint SpecificExit;
            public uint Checkpoint;
            public uint Hint;
            public uint Pid;
            public uint Flags;
        }
    }

    /// <summary>
    /// Only the first method after IUnknown is declared, which is enough because calls bind by
    /// slot; any member added later must follow the native order.
    /// </summary>
    [ComImport]
    [Guid("00020404-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFixedEnumVariant
    {
        /// <summary>
        /// SizeParamIndex = 0 makes the marshaler use count as the array length, so values must
        /// hold at least count elements; fetched reports how many were actually filled.
        /// </summary>
        [PreserveSig]
        int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.Struct, SizeParamIndex = 0)] object[] values, out uint fetched);
    }

    [ComImport]
    [Guid("76A6415A-CB41-11d1-8B02-00600806D9B6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IFixedWmiObjectProperties
    {
        /// <summary>
        /// Calls go through IDispatch, so dispatch id 21, not the member name, selects what is
        /// invoked.
        /// </summary>
        [DispId(21)]
        object Properties_
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }

    [ComImport]
    [Guid("76A6415F-CB41-11d1-8B02-00600806D9B6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IFixedWmiObjectSet
    {
        /// <summary>
        /// -4 is the standard dispatch id for an object's enumerator, and it is returned as
        /// IUnknown.
        /// </summary>
        [DispId(-4)]
        object NewEnum
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            get;
        }
    }

    [ComImport]
    [Guid("1A388F98-D4BA-11d1-8B09-00600806D9B6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IFixedWmiProperty
    {
        /// <summary>
        /// Dispatch id 0 is the default member, so this reads the property's value.
        /// </summary>
        [DispId(0)]
        object Value
        {
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
    }

    [ComImport]
    [Guid("DEA0A7B2-D4BA-11d1-8B09-00600806D9B6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    private interface IFixedWmiPropertySet
    {
        /// <summary>
        /// This is also the default member; the property name is passed as a BSTR.
        /// </summary>
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item([MarshalAs(UnmanagedType.BStr)] string name, int flags);
    }

    /// <summary>
    /// Splits property reading into three steps on untyped objects: get the property set, look up
    /// one property, then read its value; Release disposes of the intermediate objects.
    /// </summary>
    internal interface IImageWmiPropertyTransport
    {
        object GetProperties(object row);
        object GetProperty(object properties, string name, int flags);
        object GetValue(object property);
        void Release(object value);
    }

    /// <summary>
    /// Activate, Connect and Query each take the previous step's result, so they must run in that
    /// order before the rows can be enumerated and read field by field.
    /// </summary>
    internal interface IImageWmiTransport
    {
        object Activate();
        object Connect(object locator);
        object Query(object services);
        IEnumerator GetEnumerator(object rows);
        object ReadProcessId(object row);
        object ReadParentProcessId(object row);
        object ReadCommandLine(object row);
        object ReadCreationDate(object row);
        void Release(object value);
    }

    /// <summary>
    /// Unlike the enumerator's Next, this takes no count, so the array length has to supply it.
    /// </summary>
    internal interface IImageWmiVariantSource : IDisposable
    {
        int Next(object[] values, out uint fetched);
    }

    internal enum ImageAuthority
    {
        /// <summary>
        /// The values are explicit, so any new member must take a fresh number instead of reusing
        /// one of these.
        /// </summary>
        TrustedExecution = 0,
        OwnedRetirement = 1,
        // Storage of a release that is verified against the readers it names, as trusted storage.
        TrustedStageSid = 2,
    }

    internal enum ImageWmiEnumerationStep
    {
        /// <summary>
        /// None is zero, which is the value an unset field of this type holds.
        /// </summary>
        None = 0,
        Acquire = 1,
        Advance = 2,
        Current = 3,
    }

    internal enum ImageWmiField
    {
        /// <summary>
        /// Each member matches one row reader on IImageWmiTransport, in the same order.
        /// </summary>
        ProcessId = 0,
        ParentProcessId = 1,
        CommandLine = 2,
        CreationDate = 3,
    }

    internal enum TaskMutation
    {
        /// <summary>
        /// Explicit values keep each mutation's number fixed even if the members are reordered.
        /// </summary>
        Fence = 0,
        Stop = 1,
        Restore = 2,
        Resume = 3,
        Delete = 4,
        Disable = 5,
    }
}
