using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace DraviLix
{
    /// <summary>
    /// Mono's SerialPort never raises its DataReceived event. On such a runtime, while a watched
    /// port is open, bytes waiting on it raise the event (polled every 10 ms), so the handlers
    /// subscribed to it run as they would on .NET Framework, on a thread of this class. Elsewhere
    /// Watch does nothing.
    /// </summary>
    public static class SerialDataReceivedFallback
    {
        private static readonly bool bNeeded = Type.GetType("Mono.Runtime") != null;
        private static readonly List<SerialPort> watched = new List<SerialPort>();

        /// <summary>
        /// Call after the port is opened.
        /// </summary>
        public static void Watch(SerialPort port)
        {
            if (!bNeeded)
                return;
            lock (watched)
            {
                if (watched.Contains(port))
                    return;
                watched.Add(port);
            }
            Thread thread = new Thread(delegate() { Pump(port); });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Pump(SerialPort port)
        {
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            object[] args = { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance,
                null, new object[] { SerialData.Chars }, null) };
            while (true)
            {
                lock (watched)
                {
                    if (!port.IsOpen)
                    {
                        watched.Remove(port);
                        return;
                    }
                }
                try
                {
                    // Handlers drain what they take; bytes they leave raise the event again.
                    if (port.BytesToRead > 0)
                        raise.Invoke(port, args);
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
        }
    }
}
