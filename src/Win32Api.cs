/*
 * Declares the oleaut32 entry points used to load, register and unregister type libraries.
 * PreserveSig is false on each, so a failing HRESULT is thrown as an exception instead of
 * returned, and callers catch COMException rather than check return codes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Tornetec.Common.Tools
{
    public static class Win32Api
    {
        [DllImport( "oleaut32.dll", PreserveSig = false, EntryPoint = "LoadTypeLibEx" )]
        public static extern void LoadTypeLibEx( [MarshalAs( UnmanagedType.LPWStr )] string fullPath,
            [MarshalAs( UnmanagedType.I4 )] RegKind regkind, out ITypeLib typeLib );

        [DllImport( "oleaut32.dll", PreserveSig = false, EntryPoint = "RegisterTypeLib" )]
        public static extern void RegisterTypeLib( ITypeLib typeLib,
            [MarshalAs( UnmanagedType.LPWStr )] string fullPath,
            [MarshalAs( UnmanagedType.LPWStr )] string helpDir );

        [DllImport( "oleaut32.dll", PreserveSig = false, EntryPoint = "UnRegisterTypeLib" )]
        public static extern void UnRegisterTypeLib( ref Guid libId, short majorVersion, short minorVersion, int lcid,
            System.Runtime.InteropServices.ComTypes.SYSKIND syskind );
    }
}
