using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace SsiLite
{
    /// <summary>
    /// A firmware DAT file: boot-mode command bodies one after another. Each record is led by its
    /// own length (bytes 0-1, big-endian, counting the whole record), then 0x64, the command
    /// (bytes 3-4) and its data, as SsiUploadEngine sends it with SendAsBootCmd.
    /// </summary>
    internal class DATFile : IEnumerable<byte[]>
    {
        private const int MIN_RECORD_LEN = 5;

        private List<byte[]> records = new List<byte[]>();
        private bool valid;

        public DATFile(string path)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return;
            }

            int pos = 0;
            while (pos + 2 <= data.Length)
            {
                int len = (data[pos] << 8) | data[pos + 1];
                if (len < MIN_RECORD_LEN || pos + len > data.Length)
                {
                    return;
                }
                byte[] record = new byte[len];
                Array.Copy(data, pos, record, 0, len);
                records.Add(record);
                pos += len;
            }
            valid = (pos == data.Length) && (records.Count > 0);
        }

        public bool IsValid()
        {
            return valid;
        }

        public int RecordCount
        {
            get { return records.Count; }
        }

        public IEnumerator<byte[]> GetEnumerator()
        {
            return records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
