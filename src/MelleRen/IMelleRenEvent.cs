using System;
using System.Linq;
using System.Runtime.InteropServices;
/*
 * All COM events coming from the MelleRen COM class should use the interface defined in this file.
 */

namespace MelleRen
{
    // Event interface of MelleRen class
    // This is a IDispatch-based interface so it can be used for scripting languages.
    [Guid("4E35D7C8-BE01-4be2-B53E-7CA88EF8F610"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IMelleRenEvent
    {
        /// <summary>
        /// Dispatch id 1 is what scripting clients bind to, so it must not change.
        /// </summary>
        [DispId(1)]
        void GetDataEvent(long n, string str);
    }
}
