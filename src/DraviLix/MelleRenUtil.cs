/*
 * Static helpers for text and image diagnostics. They turn two ASCII hex digits into a byte,
 * render byte buffers as readable strings under several escaping modes, and pack integer region
 * and feature arrays into fixed-width digit strings. They also flag an image whose saved BMP bytes
 * have a bit position that is almost always set or almost always clear. ByteArrayToString passes
 * each byte through ByteToString, and the enum chooses which byte ranges pass through as
 * characters and how the rest are escaped. No state is kept between calls; IsBadImage also writes
 * a text file of per-bit ratios.
 */
using System;
using System.Drawing;
using System.IO;

namespace DraviLix
{
    /// <summary>
    /// Holds only static members, so every method is called on the class itself and no instance
    /// data is shared.
    /// </summary>
    class MelleRenUtil
    {
        public static readonly int DEVICE_RESPONSE_BUFFER_LEN = 65535;

        /// <summary>
        /// Convert two ascii bytes to one byte of hex
        /// </summary>
        /// <param name="nMsbChar">Most significant byte</param>
        /// <param name="nLsbChar">Least significant byte</param>
        /// <returns>Value of two bytes converted to hex</returns>
        public static Byte ConvertAsciiToHex(Byte nMsbChar, Byte nLsbChar)
        {
            // Each character maps to its nibble value on its own; a character outside 0-9, a-f and
            // A-F counts as 0 rather than raising an error.
            int nMsbValue, nLsbValue;

            if ((nMsbChar >= '0') && (nMsbChar <= '9'))
                nMsbValue = nMsbChar - '0';
            else if ((nMsbChar >= 'a') && (nMsbChar <= 'f'))
                nMsbValue = nMsbChar - 'a' + 10;
            else if ((nMsbChar >= 'A') && (nMsbChar <= 'F'))
                nMsbValue = nMsbChar - 'A' + 10;
            else
                nMsbValue = 0;
            // Moves the high digit into the upper four bits, e.g. '3' gives 3 << 4 = 48, and
            // adding 'F' (15) then gives 63, that is 0x3F.
            nMsbValue <<= 4;
            if ((nLsbChar >= '0') && (nLsbChar <= '9'))
                nLsbValue = nLsbChar - '0';
            else if ((nLsbChar >= 'a') && (nLsbChar <= 'f'))
                nLsbValue = nLsbChar - 'a' + 10;
            else if ((nLsbChar >= 'A') && (nLsbChar <= 'F'))
                nLsbValue = nLsbChar - 'A' + 10;
            else
                nLsbValue = 0;
            // Each nibble is at most 15, so the sum stays within 0..255 and the cast never
            // truncates.
            return (Byte)(nMsbValue + nLsbValue);
        }

        /// <important>Assumes image is rendered horizontal, doesn't care what format</important>
        public static Boolean IsBadImage(System.Drawing.Bitmap image, String FilenamePrefix)
        {
            bool bIsError = false;
            int i = 0, nCriticalPixelCount = 0;
            int ndx, bit;
            MemoryStream ms = new MemoryStream();
            int width = image.Width;
            int height = image.Height;
            int[] counts = new int[8];
            byte[] data;

            float fLowerBound;

            // Only images whose raw format is BMP are analysed; any other format is reported as
            // bad at once and no text file is written.
            if (image.RawFormat.Guid == System.Drawing.Imaging.ImageFormat.Bmp.Guid)
            {
                // The image is re-encoded as BMP into memory, and the analysis reads that encoded
                // byte stream, header bytes included, rather than decoded pixels.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                data = ms.ToArray();
            } else
            {
                return true;//it aint no bitmap
            }

            // One byte is sampled per pixel, so the saved stream must hold at least width*height
            // bytes; a zero width or height makes every ratio 0/0 = NaN, which fails both
            // comparisons and is not flagged.
            nCriticalPixelCount = width * height;
            for (i = 0; i < 8; i++)
                counts[i] = 0;
            for (i = 0; i < nCriticalPixelCount; i++)
            {
                // bit runs 128, 64, ... 1 while ndx runs 7 down to 0, so counts[k] tallies how
                // many sampled bytes have bit k set.
                for (bit = 128, ndx = 7; bit > 0; bit >>= 1, ndx--)
                {
                    if ((data[i] & bit) > 0)
                        counts[ndx]++;
                }
            }
            StreamWriter writer = new StreamWriter(FilenamePrefix + ".txt");
            String dump = "";
            // A bit is flagged when it is set in under 10% or over 90% of sampled bytes; a ratio
            // of 0.95 gives 1 - 0.95 = 0.05 < 0.1 and marks the image bad.
            fLowerBound = 0.1f;
            for (i = 0; i < 8; i++)
            {
                float ratio = (float)counts[i] / (float)nCriticalPixelCount;
                if ((1.0f - ratio) < fLowerBound || ratio < fLowerBound)
                    bIsError = true;
                // Every bit's ratio is written, flagged or not, one line per bit such as "Bit 3
                // 0.4821", into FilenamePrefix plus ".txt".
                dump = String.Format("Bit {0:d} {1:0.0000}", i, ratio);
                writer.WriteLine(dump);
            }
            writer.Close();
            return bIsError;
        }

        public static string JDKROI2String(int[] roi, bool bExtra)
        {
            int i, number;
            string sResult = "";

            // Exactly four entries are read, so roi needs at least four elements; each becomes a
            // block of four digits when bExtra is set and three otherwise.
            for (i = 0; i < 4; i++)
            {
                // A zero or negative entry becomes an all-zero block of the same width.
                if ((roi[i]) <= 0)
                {
                    if (bExtra)
                        sResult = sResult + "0000";
                    else
                        sResult = sResult + "000";
                }
                else
                {
                    number = roi[i];
                    // With bExtra the thousands part is written whole, so 1234 gives "1234" and
                    // 12345 gives "12" then "345"; without it the thousands are dropped, so 1234
                    // gives "234".
                    if (bExtra)
                        sResult = sResult + System.Convert.ToString(number / 1000);
                    number -= (number / 1000) * 1000;
                    sResult = sResult + System.Convert.ToString(number / 100);
                    number -= (number / 100) * 100;
                    sResult = sResult + System.Convert.ToString(number / 10);
                    number -= (number / 10) * 10;
                    sResult = sResult + System.Convert.ToString(number);
                }
            }
            return sResult;
        }

        public static string JDKFeatures2String(int[] features)
        {
            int i, number;
            string sResult = "";

            // Six features are read; each becomes four characters, with -1 encoded as "1000".
            for (i = 0; i < 6; i++)
            {
                if (features[i] == -1)
                {
                    sResult = sResult + "1000";
                }
                else
                {
                    number = features[i];
                    // Other values get a leading "0" plus hundreds, tens and units digits, so 57
                    // becomes "0057" and 999 becomes "0999".
                    sResult = sResult + "0";
                    sResult = sResult + System.Convert.ToString(number / 100);
                    number -= (number / 100) * 100;
                    sResult = sResult + System.Convert.ToString(number / 10);
                    number -= (number / 10) * 10;
                    sResult = sResult + System.Convert.ToString(number);
                }
            }
            return sResult;
        }

        // Convert a certain int of bytes in the passed in array to a string.
        public static string ByteArrayToString(Byte[] bArray, int nLen, BYTE_ARRAY_TO_STRING_FORMAT format)
        {
            String sResult = "";
            // nLen must not exceed the array length; each byte is escaped on its own, so a
            // multi-byte sequence is never treated as a unit.
            for (int i = 0; i < nLen; i++)
            {
                sResult += ByteToString(bArray[i], format);
            }

            return sResult;
        }

        // used by ByteArrayToString. 
        public enum BYTE_ARRAY_TO_STRING_FORMAT
        {
            /// <summary>
            /// Escapes every byte outside 32..126 as \x followed by two hex digits.
            /// </summary>
            ALL_NONPRINTABLE_TO_HEX,
            /// <summary>
            /// Writes named tokens such as [LF] for 0..31 and 127; bytes 128 and up become \xNN.
            /// </summary>
            LOW_NONPRINTABLE_TO_NAMES,
            /// <summary>
            /// Passes bytes 1..254 through as characters and writes the others as [NUL].
            /// </summary>
            ONLY_REPLACE_NUL,
            /// <summary>
            /// Passes bytes 0..254 through as characters.
            /// </summary>
            RAW_NO_FORMATTING,
            /// <summary>
            /// Same as ALL_NONPRINTABLE_TO_HEX, except that a carriage return passes through
            /// unchanged.
            /// </summary>
            ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR,
        }

        public static String ByteToString(Byte b, BYTE_ARRAY_TO_STRING_FORMAT format)
        {
            //States:
            //standard (32-126,waste of time below nonprintible code)
            //low nonprintible (to names)
            //all nonprintible (to hex)
            //raw (everything)
            String sResult = "";
            // The pass-through window is [iLow, iHigh): 32..126 by default, 0..254 for raw, and
            // 1..254 when only NUL is replaced.
            int iLow = (format == BYTE_ARRAY_TO_STRING_FORMAT.RAW_NO_FORMATTING) ? 0 : 32;//if  raw, then low is 0
            int iHigh = (format == BYTE_ARRAY_TO_STRING_FORMAT.RAW_NO_FORMATTING) ? 255 : 127;//if raw, then high is 255
            if (format == BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL)
            {
                iLow = 1;//if nul replacing, low is 1
                iHigh = 255;//no overlapping allowed
            }
            if (b >= iLow && b < iHigh)
            {
                // Casting a byte to Char gives the code point with the same number, so bytes above
                // 127 appear as the matching Latin-1 characters.
                sResult += (Char)b;
            }
            else if (format == BYTE_ARRAY_TO_STRING_FORMAT.ONLY_REPLACE_NUL)
            {
                sResult += "[NUL]";
            } 
            else
            {
                if (format == BYTE_ARRAY_TO_STRING_FORMAT.LOW_NONPRINTABLE_TO_NAMES)
                {
                    // Only bytes outside 32..126 reach here, so the cases cover 0..31 and 127, and
                    // the default catches 128..255, e.g. 200 becomes \xC8.
                    switch (b)
                    {
                        case 0: sResult += "[NUL]"; break;
                        case 1: sResult += "[SOH]"; break;
                        case 2: sResult += "[STX]"; break;
                        case 3: sResult += "[ETX]"; break;
                        case 4: sResult += "[EOT]"; break;
                        case 5: sResult += "[ENQ]"; break;
                        case 6: sResult += "[ACK]"; break;
                        case 7: sResult += "[BEL]"; break;
                        case 8: sResult += "[BS]"; break;
                        case 9: sResult += "[HT]"; break;
                        case 10: sResult += "[LF]"; break;
                        case 11: sResult += "[VT]"; break;
                        case 12: sResult += "[FF]"; break;
                        case 13: sResult += "[CR]"; break;
                        case 14: sResult += "[SO]"; break;
                        case 15: sResult += "[SI]"; break;
                        case 16: sResult += "[DLE]"; break;
                        case 17: sResult += "[DC1]"; break;
                        case 18: sResult += "[DC2]"; break;
                        case 19: sResult += "[DC3]"; break;
                        case 20: sResult += "[DC4]"; break;
                        case 21: sResult += "[NAK]"; break;
                        case 22: sResult += "[SYN]"; break;
                        case 23: sResult += "[ETB]"; break;
                        case 24: sResult += "[CAN]"; break;
                        case 25: sResult += "[EM]"; break;
                        case 26: sResult += "[SUB]"; break;
                        case 27: sResult += "[ESC]"; break;
                        case 28: sResult += "[FS]"; break;
                        case 29: sResult += "[GS]"; break;
                        case 30: sResult += "[RS]"; break;
                        case 31: sResult += "[US]"; break;
                        case 127: sResult += "[DEL]"; break;
                        default: sResult = "\\x" + b.ToString("X2"); break;
                    }
                }
                else
                {
                    // In this mode a carriage return stays literal; any other byte outside the
                    // window becomes two uppercase hex digits, e.g. 10 gives \x0A.
                    if (format == BYTE_ARRAY_TO_STRING_FORMAT.ALL_NONPRINTABLE_TO_HEX_EXCEPT_CR && b == (Byte)'\r')
                    {
                        sResult += (Char)b;
                    }
                    else
                    {
                        sResult = "\\x" + b.ToString("X2");
                    }
                }
            }
            return sResult;
        }
    }
}
