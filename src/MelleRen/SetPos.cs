/*
 * Cdecl progress-position callback that native code calls through a function pointer with one
 * position value.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl), ComVisible(false)]
    public delegate void SetPos(Int32 nPos);
}
