/*
 * Device contract adding two ways to list connected scanner names: as an array or through a ref
 * string.
 */
using System.Windows;


namespace MelleRen
{   
    public interface PritatroIDevice : IDevice
    {        
        string[] GetConnectedScannerNames();
        void GetConnectedScannerNamesC(ref string names);
    }
}
