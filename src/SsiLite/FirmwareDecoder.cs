/*
 * Splits a firmware revision string of at least 16 characters into fixed-position fields and
 * exposes them as read-only properties. Recognised codes map to enum values; anything else leaves
 * Unknown.
 */
#region Using Directives

using System;

#endregion

namespace SsiLite
{
    internal class FirmwareDecoder
    {
        #region ReportTypes enumeration
        public enum FirmwareTypes { Unknown, ProductCode, Bootloader, Loader };
        #endregion

        #region ProductTypes enumeration
        public enum ProductTypes { Unknown, SE625, SE655, CL4500};
        #endregion

        #region BuildType enumeration
        public enum BuildTypes { Unknown, Release, NonReleased, Diagnostic };
        #endregion

        private bool isValid = false;
        private int ver;
        private int buildNum;
        private BuildTypes buildType;
        private ProductTypes prodType;
        private FirmwareTypes fType;
        private string firmwareString;
        private string sId = String.Empty;


        #region constructors
        /// <summary>
        /// Only the first 16 characters are read, while FirmwareString keeps the full text.
        /// "PAAAMXXXX123ZR07" gives ProductCode, SE625, Version 123, Release and BuildNumber 7;
        /// character 12 is not read.
        /// </summary>
        public FirmwareDecoder(string revString)
        {
            firmwareString = revString;

            // A shorter string returns with IsValid false, an empty SoftwareId and default values
            // in every other field.
            if (revString.Length < 16)
                return;
            if (revString.Length > 16)
                revString = revString.Substring(0, 16);

            // the first character is the type
            char fTypeChar = revString[0];
            switch (fTypeChar)
            {
                case 'P':
                    this.fType = FirmwareTypes.ProductCode;
                    break;
                case 'B':
                    this.fType = FirmwareTypes.Bootloader;
                    break;
                case 'L':
                    this.fType = FirmwareTypes.Loader;
                    break;
                default:
                    break;
            }

            // the next four characters are the product type
            sId = revString.Substring(1, 4);
            // SoftwareId keeps these four characters even when they match no product.
            switch (sId)
            {
                case "AAAM":
                    this.prodType = ProductTypes.SE625;
                    break;
                case "AAAX":
                    this.prodType = ProductTypes.SE655;
                    break;
                case "AAAD":
                    this.prodType = ProductTypes.CL4500;
                    break;
                default:
                    break;
            }

            // next four are jdk, ignore them

            // next three are version
            this.ver = int.Parse(revString.Substring(9,3));

            // 14 is build type
            char buildTypeChar = revString[13];
            switch (buildTypeChar)
            {
                case 'N':
                    buildType = BuildTypes.NonReleased;
                    break;
                case 'R':
                    buildType = BuildTypes.Release;
                    break;
                case 'D':
                    buildType = BuildTypes.Diagnostic;
                    break;
                default:
                    break;
            }

            // Like the version at characters 9 to 11, this uses int.Parse, which throws on
            // non-digit text. A malformed string therefore makes construction fail rather than
            // giving IsValid false.
            this.buildNum = int.Parse(revString.Substring(14,2));

            // IsValid only means the length was enough and both numbers parsed; unknown type,
            // product or build letters still count as valid.
            isValid = true;
        }
        #endregion

        public bool IsValid
        {
            get { return isValid; }
        }


        public ProductTypes ProductType
        {
            get { return this.prodType; }
        }

        public FirmwareTypes FirmwareType
        {
            get { return this.fType; }
        }

        public string SoftwareId
        {
            get { return this.sId;}
        }

        public int Version
        {
            get { return this.ver; }
        }

        public int BuildNumber
        {
            get { return this.buildNum; }
        }

        public BuildTypes BuildType
        {
            get { return this.buildType; }
        }

        public string FirmwareString
        {
            get { return firmwareString; }
        }
    }
}
