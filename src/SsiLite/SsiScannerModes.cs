/*
 * Scanner operating modes: decode, snapshot and video are 0 to 2, and raw video sits apart at 130.
 */
using System.IO.Ports;

namespace SsiLite
{
    internal enum SsiScannerModes
    {
        DecodeMode = 0,
        SnapshotMode = 1,
        VideoMode = 2,
        RawVideoMode = 130,
    }
}
