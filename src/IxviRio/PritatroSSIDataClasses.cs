/*
 * Event-argument types that each carry one decoded scanner reply: a version string split into
 * revision and board type, a firmware-update notice, a capabilities reply turned into a text
 * report, a parameter reply split into ID and value bytes, an image decoded from raw bytes, and a
 * label as ASCII text. Most take the raw reply bytes and a length in the constructor. They either
 * split the bytes at once or, for capabilities, on the first read of the Capabilities property.
 * CapabilitiesData is the one type where call order matters: ParseData consumes its length field,
 * so its report is built once and cached.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing.Imaging;
using System.Drawing;

namespace IxviRio
{
   /// <summary>
   /// Splits an ASCII version reply at its first two spaces; any field that cannot be split stays
   /// an empty string.
   /// </summary>
   public class VersionData : EventArgs
   {
      protected string versionString = "";
      protected string softwareRevision = "";
      protected string boardType = "";
      protected string engineCode = "";

      /// <summary>
      /// Only the first length bytes are decoded. softwareRevision is taken only when a space sits
      /// past index 0 and at least one character follows it, so "E4.8.11" alone, or a reply
      /// starting with a space, leaves both fields empty. boardType needs a second space under the
      /// same rule.
      /// </summary>
      public VersionData(byte[] data, int length)
      {
         int position = 0;
         versionString = ASCIIEncoding.ASCII.GetString(data, 0, length);

         // E.g. E4.8.11 SE-4500/86M X88 B-02 2-103-89-1
         if (versionString.IndexOf(" ") > 0 && versionString.Length - versionString.IndexOf(" ") - 1 > 0)
         {
            // E.g. E4.8.11
            softwareRevision = versionString.Substring(0, versionString.IndexOf(" "));
            position += softwareRevision.Length + 1;
            // versionString is cut down to what follows the space, so after the constructor it
            // holds the remainder, not the whole reply; "E4.8.11 SE-4500/86M X88" ends as "X88",
            // with boardType "SE-4500/86M".
            versionString = versionString.Substring(versionString.IndexOf(" ") + 1, versionString.Length - versionString.IndexOf(" ") - 1);
            // E.g. SE-4500/86M X88 B-02 2-103-89-1
            
            if (versionString.IndexOf(" ") > 0 && versionString.Length - versionString.IndexOf(" ") - 1 > 0)
            {
               boardType = versionString.Substring(0, versionString.IndexOf(" "));
               versionString = versionString.Substring(versionString.IndexOf(" ") + 1, versionString.Length - versionString.IndexOf(" ") - 1);
               position += boardType.Length;
            }
         }
      }
      
      public string SoftwareRevision
      {    // Getter only.
         get
         {
            return (softwareRevision);
         }
      }
      
      public string BoardType
      {   // Getter only
         get
         {
            return (boardType);
         }
      }
      
      public string EngineCode
      {   // Getter only
         get
         {
            return (engineCode);
         }
      }
   }


   /// <summary>
   /// Carries whether a firmware update is starting and its step count, both stored as passed in;
   /// StepCount returns the length argument.
   /// </summary>
   public class FirmwareUpdateData : EventArgs
   {
      protected bool isStart;
      protected int  length;

      public FirmwareUpdateData(bool isStart, int length)
      {
         this.isStart = isStart;
         this.length = length;
      }

      public bool IsStart
      {    // Getter only
         get
         {
            return (isStart);
         }
      }

      public int StepCount
      {   // Getter only
         get
         {
            return(length);
         }
      }
   }

   /// <summary>
   /// Holds a capabilities reply and decodes it on demand into baud rates, parity and stop-bit
   /// flags, multipacket options and a list of command codes.
   /// </summary>
   public class CapabilitiesData : EventArgs
   {
      protected byte[] data;
      protected int length;

      private int[] baudrates_supported;
      private int[] SSICommands_supported;

      /// <summary>
      /// -1 marks the counts as not yet parsed; ParseData sets both to 0 before filling them.
      /// </summary>
      private int nBaudRatesSupported = -1;
      private int nSSICommandsSupported= -1;
      private bool bEvenParitySupported;
      private bool bOddParitySupported;
      private bool bNoParitySupported;
      private bool bCheckParitySupported;
      private bool bOneStopBitSupported;
      private bool bTwoStopBitsSupported;
      private bool bMultipacketOpt1Supported;
      private bool bMultipacketOpt2Supported;
      private bool bMultipacketOpt3Supported;
      private string capabilities;

      public CapabilitiesData(byte[] data, int length)
      {
         this.data = data;
         this.length = length;
         // Sixteen slots, while ParseData tests eleven mask bits, so at most eleven are used.
         baudrates_supported = new int[16];
         // With length at most 255, as many as 251 commands can be written.
         SSICommands_supported = new int[251];
         nBaudRatesSupported = -1;
         nSSICommandsSupported = -1;
      }

      /// <summary>
      /// Reads this layout: bytes 0-1 are a big-endian baud-rate mask, byte 2 holds parity and
      /// stop-bit flags, byte 3 holds multipacket flags, and each byte from 4 to length-1 is a
      /// supported command code. Returns false without changing anything for lengths under 5 or
      /// over 255. For length 7, four header bytes are subtracted, and data[4], data[5] and data[6]
      /// become the three commands.
      /// </summary>
      public bool ParseData()
      {
         if (length < 5 || length > 255)
         return false;

         nBaudRatesSupported = 0;  
         // E.g. data[0]=0x02 and data[1]=0x21 give 0x0221, with bits 0, 5 and 9 set, so the list
         // is 300, 9600, 57600 in that order.
         int bit_test = (data[0]<<8)|data[1];
         if ((bit_test & 0x0001) != 0) baudrates_supported[nBaudRatesSupported++] = 300;
         if ((bit_test & 0x0002) != 0) baudrates_supported[nBaudRatesSupported++] = 600;
         if ((bit_test & 0x0004) != 0) baudrates_supported[nBaudRatesSupported++] = 1200;
         if ((bit_test & 0x0008) != 0) baudrates_supported[nBaudRatesSupported++] = 2400;
         if ((bit_test & 0x0010) != 0) baudrates_supported[nBaudRatesSupported++] = 4800;
         if ((bit_test & 0x0020) != 0) baudrates_supported[nBaudRatesSupported++] = 9600;
         if ((bit_test & 0x0040) != 0) baudrates_supported[nBaudRatesSupported++] = 19200;
         if ((bit_test & 0x0080) != 0) baudrates_supported[nBaudRatesSupported++] = 28800;
         if ((bit_test & 0x0100) != 0) baudrates_supported[nBaudRatesSupported++] = 38400;
         if ((bit_test & 0x0200) != 0) baudrates_supported[nBaudRatesSupported++] = 57600;
         if ((bit_test & 0x0400) != 0) baudrates_supported[nBaudRatesSupported++] = 115200;

         // length drops as each header byte is consumed, leaving it equal to the command count for
         // the loop below. The field itself changes, so a second call checks the reduced value.
         length -= 2;

         bit_test = data[2];
         bOddParitySupported     = ( (bit_test & 0x01) != 0 );
         bEvenParitySupported    = ( (bit_test & 0x02) != 0 );
         bNoParitySupported      = ( (bit_test & 0x04) != 0 );
         bCheckParitySupported   = ( (bit_test & 0x08) != 0 );
         // Bit 0x04 and bit 0x10 both turn on the same no-parity flag, so this bit is OR-ed in
         // rather than assigned.
         bNoParitySupported      |= ( (bit_test & 0x10) != 0 );
         bOneStopBitSupported    = ( (bit_test & 0x20) != 0 );
         bTwoStopBitsSupported   = ( (bit_test & 0x40) != 0 );

         length--;

         bit_test = data[3];
         bMultipacketOpt1Supported  = ( (bit_test & 0x01) != 0 );
         bMultipacketOpt2Supported  = ( (bit_test & 0x02) != 0 );
         bMultipacketOpt3Supported  = ( (bit_test & 0x04) != 0 );

         length--;

         nSSICommandsSupported = 0;
         for (int i=0; i < length; i++)
         {
            SSICommands_supported[nSSICommandsSupported++] = (((int)data[4+i]) & 0xFF) ;
         }

         return true;
      }

      /// <summary>
      /// Builds a CRLF-separated text report from ParseData's results; a length out of range gives
      /// "Bad capacities".
      /// </summary>
      public string Capabilities
      {   // Getter only
         get
         {
            string capabilitiesList;

            // Parses on the first read only, since ParseData shortens length and the arrays are
            // released below; a later read gives the list made then.
            if (capabilities != null)
               return(capabilities);
            if (this.ParseData())
            {
               int i;

               if ((nBaudRatesSupported != -1) && (nSSICommandsSupported != -1))
               {
                  // Each baud rate is followed by ", ", including the last one.
                  capabilitiesList = nBaudRatesSupported + " BAUD RATES SUPPORTED: \r\n";
                  for (i=0; i < nBaudRatesSupported; i++)
                  {
                     capabilitiesList += baudrates_supported[i].ToString() + ", ";
                  }
                  capabilitiesList += "\r\nParity Options Supported: ";
                  if (bOddParitySupported) 
                     capabilitiesList += "Odd Parity ";
                  if (bEvenParitySupported)
                     capabilitiesList += "Even Parity ";
                  if (bNoParitySupported)
                     capabilitiesList += "No Parity ";
                  if (bCheckParitySupported)
                     capabilitiesList += "Check Parity ";
                  
                  capabilitiesList += "\r\nStop Bit Options Supported: ";
                  if (bOneStopBitSupported)
                     capabilitiesList += "One Stop Bit ";
                  if (bTwoStopBitsSupported)
                     capabilitiesList += "Two Stop Bits";

                  capabilitiesList += "\r\nMulti-Packet Options Supported: ";
                  if (bMultipacketOpt1Supported)
                     capabilitiesList += "Option 1 ";         
                  if (bMultipacketOpt2Supported)
                     capabilitiesList += "Option 2 ";         
                  if (bMultipacketOpt3Supported)
                     capabilitiesList += "Option 3 ";         

                  capabilitiesList += "\r\nSSI Commands Supported: ";
                  for (i=0; i < nSSICommandsSupported; i++)
                  {
                     // Codes are written in uppercase hex without padding, e.g. 10 as "A". A line
                     // break follows only the sixth code, so every code from the seventh on stays
                     // on one line.
                     capabilitiesList += SSICommands_supported[i].ToString("X") + ", ";
                     if (i==5)
                        capabilitiesList += "\r\n";
                  }
               }
               else
               {
                  capabilitiesList = "Bad capacities";
               }
            }
            else
            {
               capabilitiesList = "Bad capacities";
            }
            // Kind of a little memory cleanup
            baudrates_supported = null;
            SSICommands_supported = null;
            capabilities = capabilitiesList;
            return(capabilitiesList);
         }
      } // End Capabilities()
   }// End public class capabilitiesData
   


   /// <summary>
   /// Splits a parameter reply into ID and value. Replies longer than two bytes have a two-byte
   /// big-endian ID; shorter ones have a one-byte ID. E.g. {0x01, 0x23, 0x05} with length 3 gives
   /// ID 0x0123 and value {0x05}, and {0x07, 0x09} with length 2 gives ID 7 and value {0x09}.
   /// </summary>
   public class ParamData : EventArgs
   {
      protected byte [] data;
      int nLength;

      public ParamData(byte[] data, int length)
      {
         this.data = data;
         nLength = length;
      }

      public ushort ParamID
      {    // Getter only which provides custom code to return transformed data
         get
         {
            if (nLength>2)
            {
               uint paramid;
            
               paramid = ((uint)data[0]<<8) + ( uint )data[1];
               return ((ushort)paramid);
            }
            else
            {
               byte paramid;
               paramid = data[0];
               return(paramid);
            }

         }
      }

      /// <summary>
      /// Each read allocates a new array copied from data. The length must be at least 1, and a
      /// length of 1 gives an empty value.
      /// </summary>
      public byte[] ParamValue
      {   // Getter only
         get
         {
            if (nLength>2)
            {
               byte[] paramval = new byte[nLength-2];
               Array.Copy(data,2,paramval,0,nLength-2);
               return(paramval);
            }
            else
            {
               byte[] paramval = new byte[nLength-1];
               Array.Copy(data,1,paramval,0,nLength-1);
               return(paramval);
            }
         }
      } // End GetParamValue()
   }// End public class ParamData

   /// <summary>
   /// Holds an image decoded from raw bytes, together with a size the caller gives separately; the
   /// constructor is protected, so instances come from derived classes.
   /// </summary>
   public class ImageData : EventArgs
   {
      private Image image;
      private int imageSize;
      protected ImageData(byte[] rawData, int imageSize)
      {
         // Image.FromStream throws ArgumentException when the bytes are not an image it can
         // decode. The stream is not closed here, because GDI+ may read from it for the image's
         // lifetime.
         MemoryStream imageStream = new MemoryStream(rawData);
         this.image = Image.FromStream(imageStream);
         // imageSize is stored as given and is not checked against rawData's length.
         this.imageSize = imageSize;
      }

      public int ImageSize
      {   // Getter only
         get
         {
            return(imageSize);
         }
      } // End GetImageSize()

      /// <summary>
      /// Maps the decoded format to SSIImageTypes; any format other than BMP, JPEG or TIFF, such as
      /// PNG, gives Unknown.
      /// </summary>
      public SSIImageTypes ImageType
      {
         get
         {
            if (image.RawFormat.Equals(ImageFormat.Bmp))
               return (SSIImageTypes.Bmp);
            else if (image.RawFormat.Equals(ImageFormat.Jpeg))
               return (SSIImageTypes.Jpeg);
            else if (image.RawFormat.Equals(ImageFormat.Tiff))
               return (SSIImageTypes.Tiff);
            else
               return (SSIImageTypes.Unknown);
         }
      }

      public Image Image
      {
         get { return image; }
      }
   }

   /// <summary>
   /// A decoded label: the code type byte and the label's bytes as ASCII text.
   /// </summary>
   public class DecodeData : EventArgs
   {
      public enum CodeTypes
      {
         Unknown = 0
      }

      protected CodeTypes codeType;
      protected string text;

      /// <summary>
      /// The whole array is decoded; under ASCII decoding, bytes above 0x7F become '?'.
      /// </summary>
      public DecodeData(CodeTypes codeType, byte[] data)
      {
         this.codeType = codeType;
         this.text = ASCIIEncoding.ASCII.GetString(data);
      }

      public string Text
      {   // Getter only
         get
         {
            return (text);
         }
      }
   }

}
