/*
 * Builds a revision string from a fixed label plus the last write time of the executing assembly's
 * file, formatted by DateTime.ToString in the current culture.
 */
using System;

namespace MelleRen
{
    public class CMelleRenRevision
    {
        #region Public Operations

        public static System.String GetRevision()
        {
            DateTime build;
            string strTimeStamp;

            build = System.IO.File.GetLastWriteTime(System.Reflection.Assembly.GetExecutingAssembly().Location);
            strTimeStamp = build.ToString();
            return ("REV F 3.29 @" + strTimeStamp);
        }


        #endregion
    }

}
