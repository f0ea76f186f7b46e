// Stand-in, not the maker's code: the managed twin of the simulated device in
// ../native/standin.c, for the two managed stand-ins (SnapiScanner.cs, ../CoreScanner/), which
// can't call it. Compiled into each of their assemblies. Inputs: STANDIN_SCANNERS,
// STANDIN_LABEL, STANDIN_IMAGE, STANDIN_VERSION (see ../../README.md).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Standin
{
    static class StandinDevice
    {
        // The image file type parameter: 1 asks for a JPEG, anything else a BMP.
        const int ImageFileType = 0x130;

        static readonly object sync = new object();
        static string version = "1.00", versionInput = "";
        static readonly Dictionary<int, string> settings = new Dictionary<int, string>();

        static string Env(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>How many scanners are attached (STANDIN_SCANNERS, unset: 1).</summary>
        public static int Scanners
        {
            get
            {
                int n;
                string v = Env("STANDIN_SCANNERS");
                return v != null && int.TryParse(v, out n) ? n : 1;
            }
        }

        /// <summary>A new link to the device: a changed STANDIN_VERSION restarts it at that version.</summary>
        public static void Connect()
        {
            string v = Env("STANDIN_VERSION") ?? "1.00";
            lock (sync)
            {
                if (v != versionInput)
                {
                    versionInput = v;
                    version = v;
                }
            }
        }

        public static string Version { get { lock (sync) return version; } }

        /// <summary>The barcode in view, or null when nothing is read.</summary>
        public static string Label { get { return Env("STANDIN_LABEL"); } }

        /// <summary>Settings by parameter id; one never set reads "0".</summary>
        public static void Set(int id, string value) { lock (sync) settings[id] = value; }

        public static string Get(int id)
        {
            string value;
            lock (sync) return settings.TryGetValue(id, out value) ? value : "0";
        }

        public static void Defaults() { lock (sync) settings.Clear(); }

        static bool JpegAsked { get { return Get(ImageFileType) == "1"; } }

        /// <summary>
        /// The picture in view (STANDIN_IMAGE, else an 8-bit grayscale 640 x 480 BMP drawn as the
        /// native device draws it), encoded as parameter 0x130 asks. Null when the file can't be read.
        /// </summary>
        public static byte[] Image()
        {
            string file = Env("STANDIN_IMAGE");
            byte[] data;
            try { data = file != null ? File.ReadAllBytes(file) : MakeBmp(640, 480); }
            catch (IOException) { return null; }
            bool isJpeg = data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8;
            if (isJpeg == JpegAsked)
                return data;
            using (Image image = System.Drawing.Image.FromStream(new MemoryStream(data)))
            using (MemoryStream output = new MemoryStream())
            {
                image.Save(output, JpegAsked ? ImageFormat.Jpeg : ImageFormat.Bmp);
                return output.ToArray();
            }
        }

        static byte[] MakeBmp(int width, int height)
        {
            string label = Label;
            int stride = (width + 3) & ~3, offset = 14 + 40 + 256 * 4;
            byte[] b = new byte[offset + stride * height];
            b[0] = (byte)'B'; b[1] = (byte)'M';
            Put32(b, 2, b.Length); Put32(b, 10, offset); Put32(b, 14, 40);
            Put32(b, 18, width); Put32(b, 22, height);
            b[26] = 1; b[28] = 8;
            Put32(b, 34, stride * height); Put32(b, 46, 256);
            for (int i = 0; i < 256; i++)
                b[54 + i * 4] = b[55 + i * 4] = b[56 + i * 4] = (byte)i;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // A gradient with a dark band where the label's bytes fall, as the native device.
                    int v = (x * 255 / (width - 1) + y) & 0xFF;
                    if (label != null && y >= height / 3 && y < 2 * height / 3)
                        v = (label[(x / 8) % label.Length] & 1) != 0 ? 0 : 255;
                    b[offset + (height - 1 - y) * stride + x] = (byte)v;
                }
            return b;
        }

        static void Put32(byte[] b, int at, int v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }

        /// <summary>Progress steps a firmware load reports.</summary>
        public const int FirmwareSteps = 10;

        /// <summary>Whether a firmware load can take the file: false when it is missing or empty.</summary>
        public static bool FirmwareReadable(string path)
        {
            try { return File.ReadAllBytes(path).Length > 0; }
            catch (Exception) { return false; }
        }

        /// <summary>The end of a firmware load: the version becomes the file's name without folder and extension.</summary>
        public static void FirmwareLoaded(string path)
        {
            string name = path.Substring(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
            int dot = name.LastIndexOf('.');
            lock (sync) version = dot >= 0 ? name.Substring(0, dot) : name;
        }
    }
}
