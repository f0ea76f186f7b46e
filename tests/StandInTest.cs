using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MelleRen.Tests
{
    /// <summary>
    /// Base of the tests on the native stand-ins: each test starts on a fresh simulated device, and
    /// the STANDIN_* variables it sets through Env are cleared after it.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        [DllImport("libstandin.so")]
        private static extern void standin_reset();

        private readonly List<string> set = new List<string>();

        protected StandInTest()
        {
            standin_reset();
        }

        protected void Env(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            set.Add(name);
        }

        public void Dispose()
        {
            foreach (string name in set)
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }
}
