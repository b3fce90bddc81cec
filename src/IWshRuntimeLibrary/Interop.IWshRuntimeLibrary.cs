/*
 * Declares the COM interface of a Windows Script Host shortcut object, matched by its GUID, so
 * that managed code can set a shortcut's description and target path and then save it.
 * TypeIdentifier marks it as an embedded interop type that is tied to the real COM type by GUID.
 * Each member's DispId fixes the dispatch slot used for the call, and strings are marshalled as
 * BSTRs.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace IWshRuntimeLibrary
{
    [ComImport, TypeIdentifier, CompilerGeneratedAttribute, DefaultMemberAttribute("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        /// <summary>
        /// Read-only here; as the DefaultMember, it is the default property of the interface.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        string FullName { [global::System.Runtime.InteropServices.DispIdAttribute(0), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [global::System.Runtime.InteropServices.DispIdAttribute(1001)]
        string Description { [global::System.Runtime.InteropServices.DispIdAttribute(1001), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; [global::System.Runtime.InteropServices.DispIdAttribute(1001), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The path the shortcut points to, set before Save is called.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(1005)]
        string TargetPath { [global::System.Runtime.InteropServices.DispIdAttribute(1005), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.BStr)] get; [global::System.Runtime.InteropServices.DispIdAttribute(1005), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Writes the shortcut to disk; the values set for Description and TargetPath reach the
        /// file only through this call.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(2001), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void Save();
    }
}
