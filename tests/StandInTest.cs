using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MelleRen.Tests
{
    /// <summary>
    /// Base of the device tests: each test starts on a fresh simulated device, and
    /// the STANDIN_* variables it sets through Env are cleared after it. Under Mono a WinForms
    /// context sends its posts to the thread of the first control ever made, which the thread of a
    /// later test doesn't pump; so no control installs one, and the library's BackgroundWorkers
    /// complete on the thread pool, as in a console program.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        [DllImport("libstandin.so")]
        private static extern void standin_reset();

        private readonly List<string> set = new List<string>();

        protected StandInTest()
        {
            standin_reset();
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        protected void Env(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            set.Add(name);
        }

        public virtual void Dispose()
        {
            foreach (string name in set)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }
}
