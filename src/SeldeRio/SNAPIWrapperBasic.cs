/*
 * Defines the event-argument types for scanner replies. Raw image bytes are turned into a
 * System.Drawing Image and its format is detected. Capabilities bytes are read as ASCII text. The
 * parameter type reads its id and value out of a byte array. The other types carry firmware
 * progress, version strings and decoded text. ImageDataFactory opens the protected ImageData
 * constructor through a static method.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace SeldeRio
{
    public class ImageData : EventArgs
    {
        private Image image;

        private int imageSize;

        protected ImageData(byte[] rawData, int imageSize)
        {
            // The stream is not disposed because Image.FromStream needs its stream kept open for
            // the image's lifetime. Bytes that are not a valid image make FromStream throw.
            MemoryStream ms = new MemoryStream(rawData);
            this.image = System.Drawing.Image.FromStream(ms);
            // Stored as given and never checked against rawData's length.
            this.imageSize = imageSize;
        }

        public int ImageSize
        {
            get { return this.imageSize; }
        }

        public SnapiImageTypes ImageType
        {
            get
            {
                // Only BMP, JPEG and TIFF are recognised; any other format, such as PNG, gives
                // Unknown.
                if (this.image.RawFormat.Equals(ImageFormat.Bmp))
                {
                    return SnapiImageTypes.Bmp;
                }
                else if (this.image.RawFormat.Equals(ImageFormat.Jpeg))
                {
                    return SnapiImageTypes.Jpeg;
                }
                else if (this.image.RawFormat.Equals(ImageFormat.Tiff))
                {
                    return SnapiImageTypes.Tiff;
                }
      
                return SnapiImageTypes.Unknown;
            }
        }

        public Image Image
        {
            get { return this.image; }
        }
    }

    class ImageDataFactory : ImageData
    {
        public ImageDataFactory(byte[] rawData, int imageSize)
            : base(rawData, imageSize)
        {
        }

        public static ImageData CreateImageData(byte[] rawData, int imageSize)
        {
            return new ImageDataFactory(rawData, imageSize);
        }
    }


    public class FirmwareUpdateData : EventArgs
    {
        protected bool isStart;

        protected int length;
       
        public FirmwareUpdateData(bool isStart, int length) {
            this.isStart = isStart;
            this.length = length;
        }

        public bool IsStart
        {
            get { return this.isStart; }
        }

        /// <summary>
        /// Returns the length value given to the constructor.
        /// </summary>
        public int StepCount
        {
            get { return this.length; }
        }  
    }


    public class CapabilitiesData : EventArgs
    {
        protected byte[] data;

        protected int length;

        public CapabilitiesData(byte[] data, int length)
        {
            this.data = data;
            this.length = length;
        }

        public string Capabilities
        {

            get
            {
                // The last byte counted by length is dropped, so length 5 gives the first 4 ASCII
                // characters. A length of 0 or 1 gives an empty string.
                if (length > 1)
                {
                    return Encoding.ASCII.GetString(data).Substring(0, length - 1);
                }
                else
                {
                    return "";
                }
            
            }
        }
    }


    public class VersionData : EventArgs
    {
        protected string softwareRevision, boardType, engineCode, classCode;

        public VersionData(string softwareRevision, string boardType, string engineCode, string classCode)
        {
            this.softwareRevision = softwareRevision;
            this.boardType = boardType;
            this.engineCode = engineCode;
            this.classCode = classCode;
        }

        public string SoftwareRevision
        {
            get { return this.softwareRevision; }
        }

        public string BoardType
        {
            get { return this.boardType; }
        }

        public string EngineCode
        {
            get { return this.engineCode; }
        }

        public string ClassCode
        {
            get { return this.classCode; }
        }
    }


    public class DecodeData : EventArgs
    {
        protected string text;

        public DecodeData(string text)
        {
            this.text = text;
        }

        public string Text
        {
            get { return this.text; }
        }
    }


    public class ParamData : EventArgs
    {
        protected byte[] data;

        /// <summary>
        /// length is not stored; the getters index data directly.
        /// </summary>
        public ParamData(byte[] data, int length)
        {
            this.data = data;
        }

        public short ParamID
        {
            get 
            {
                // Little-endian id from the first two bytes: data {0x8A, 0x00, 0x08} gives 138.
                return (short)((data[1]  << 8) + data[0]);
            }
        }

        public short ParamValue
        {
            get 
            {
                // Only the third byte is read, so the value is always 0 to 255; the sample above
                // gives 8.
                return data[2];
            }
        }
    }
}
