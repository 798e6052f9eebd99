// Stand-in for the Windows CE device's coredll calls that the file browser makes
// (SHGetSpecialFolderPath, GetDiskFreeSpaceEx, GetSystemPowerStatusEx2): here they are answered
// from this machine's folders, drives and /sys/class/power_supply.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FileSystemService
{
    public class PlatformAPI
    {
        public enum Folders
        {
            CSIDL_PERSONAL = 0x0005,
            CSIDL_MYMUSIC = 0x000d,
            CSIDL_MYVIDEO = 0x000e,
            CSIDL_MYPICTURES = 0x0027
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX2
        {
            public byte BatteryLifePercent;
        }

        /// <summary>
        /// Writes the special folder's path into lpszPath; false where this machine has no such folder.
        /// </summary>
        public static bool SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, Folders nFolder, bool fCreate)
        {
            Environment.SpecialFolder folder = Environment.SpecialFolder.Personal;
            if (nFolder == Folders.CSIDL_MYPICTURES)
                folder = Environment.SpecialFolder.MyPictures;
            else if (nFolder == Folders.CSIDL_MYMUSIC)
                folder = Environment.SpecialFolder.MyMusic;
            else if (nFolder == Folders.CSIDL_MYVIDEO)
                folder = Environment.SpecialFolder.MyVideos;
            string path = Environment.GetFolderPath(folder);
            if (path == "" || !Directory.Exists(path))
                return false;
            lpszPath.Length = 0;
            lpszPath.Append(path);
            return true;
        }

        /// <summary>
        /// The space of the drive that holds directoryName ("\\" is the root).
        /// </summary>
        public static bool GetDiskFreeSpaceEx(string directoryName, ref long freeBytesAvailable, ref long totalBytes, ref long totalFreeBytes)
        {
            string path = Path.GetFullPath(directoryName.Replace('\\', '/'));
            DriveInfo drive = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (path.StartsWith(d.Name) && (drive == null || d.Name.Length > drive.Name.Length))
                    drive = d;
            }
            if (drive == null)
                return false;
            freeBytesAvailable = drive.AvailableFreeSpace;
            totalBytes = drive.TotalSize;
            totalFreeBytes = drive.TotalFreeSpace;
            return true;
        }

        /// <summary>
        /// Fills in the battery level of this machine's battery, or 255 (unknown) where it has none, as the device does.
        /// </summary>
        public static uint GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 pSystemPowerStatusEx2, uint dwLen, bool fUpdate)
        {
            pSystemPowerStatusEx2.BatteryLifePercent = 255;
            string supplies = "/sys/class/power_supply";
            if (Directory.Exists(supplies))
            {
                foreach (string supply in Directory.GetDirectories(supplies))
                {
                    if (File.Exists(supply + "/capacity"))
                        pSystemPowerStatusEx2.BatteryLifePercent = byte.Parse(File.ReadAllText(supply + "/capacity").Trim());
                }
            }
            return dwLen;
        }
    }
}
