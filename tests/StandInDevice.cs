using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MelleRen.Tests
{
    /// <summary>
    /// The serial stand-in device (stubs/serial/device.py) answering PROTOCOL on COM&lt;port&gt; in the
    /// current folder, started with the STANDIN_* variables set now; Dispose stops it.
    /// </summary>
    public sealed class StandInDevice : IDisposable
    {
        private readonly Process process;
        private readonly string link;

        public StandInDevice(int port, string protocol, int seconds = 60)
        {
            link = "COM" + port;
            File.Delete(link);
            ProcessStartInfo info = new ProcessStartInfo("python3",
                string.Format("\"{0}\" {1} {2} {3}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "serial", "device.py"), link, protocol, seconds));
            info.UseShellExecute = false;
            info.WorkingDirectory = Environment.CurrentDirectory;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            for (int i = 0; i < 100 && !File.Exists(link); i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>Stops the device and gives back what it logged.</summary>
        public string Stop()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            File.Delete(link);
            return process.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
