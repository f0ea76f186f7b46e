/*
 * Cdecl callback setting a progress range's lower and upper bounds; CG6Device calls it with 0 and
 * 100.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleRen
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl), ComVisible(false)]
    public delegate void SetRange(Int32 nLower, Int32 nUpper);
}
