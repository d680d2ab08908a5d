using System;
using System.IO;

namespace CheckAdmin
{
    public static class Config
    {
        //the folder where the snapshots are saved; a host may set it before its first snapshot
        public static string DataFolder_OperationalEVTScanData = Path.Combine(AppContext.BaseDirectory, "OperationalEVTScanData");
    }
}
