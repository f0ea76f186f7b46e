using System;
using System.Text;

namespace SsiLite
{
    /// <summary>
    /// A decoded label from a DECDATA packet: the symbology code and the label as ASCII text.
    /// </summary>
    internal class DecodeData : EventArgs
    {
        private byte codeType;
        private string text;

        public DecodeData(byte codeType, byte[] data)
        {
            this.codeType = codeType;
            this.text = Encoding.ASCII.GetString(data);
        }

        public string GetString()
        {
            return text;
        }
    }
}
