// Stand-in for the Windows disk calls (disk enumeration, opening a disk by device name, its offline/online
// state): each disk is an image file in the folder DISK_IMAGES_DIR names (default: $TMP/disk-images); the
// file's name is the disk id and its path the device name. A disk reads as offline unless a marker file
// "<id>.online" lies beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace RcmCommonUtils
{
    public static class Win32NativeRoutines
    {
        public enum DiskState
        {
            Unknown,
            Online,
            Offline,
            OfflineRW
        }
    }

    public static class DiskUtilities
    {
        internal const string OnlineMarker = ".online";

        internal static string ImagesDir =>
            Environment.GetEnvironmentVariable("DISK_IMAGES_DIR") ?? Path.Combine(Path.GetTempPath(), "disk-images");

        /// <summary>
        /// Disk id to device name (the image's path).
        /// </summary>
        public static Dictionary<string, string> EnumerateDiskIdentifiers()
        {
            return !Directory.Exists(ImagesDir) ? new Dictionary<string, string>() :
                Directory.GetFiles(ImagesDir).Where(f => !f.EndsWith(OnlineMarker)).ToDictionary(Path.GetFileName, f => f);
        }
    }

    public class DiskIo : IDisposable
    {
        private FileStream stream;
        private bool isOfflineRW;

        public DiskIo(string fileOrDeviceName, string diskId)
        {
            this.FileOrDeviceName = fileOrDeviceName;
        }

        public string FileOrDeviceName { get; }

        /// <summary>
        /// Takes the CreateFile arguments; the image is opened for reading and writing, shared.
        /// </summary>
        public void Open(uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            this.stream = new FileStream(this.FileOrDeviceName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public Win32NativeRoutines.DiskState GetDiskState()
        {
            return File.Exists(this.FileOrDeviceName + DiskUtilities.OnlineMarker) ? Win32NativeRoutines.DiskState.Online
                : this.isOfflineRW ? Win32NativeRoutines.DiskState.OfflineRW : Win32NativeRoutines.DiskState.Offline;
        }

        /// <summary>
        /// Lets an offline disk take writes; it stays offline.
        /// </summary>
        public void OfflineRW()
        {
            this.isOfflineRW = true;
        }

        public SafeFileHandle GetSafeFileHandle()
        {
            return this.stream.SafeFileHandle;
        }

        public ulong GetDiskSize()
        {
            return (ulong)new FileInfo(this.FileOrDeviceName).Length;
        }

        public void Dispose()
        {
            this.stream?.Dispose();
        }
    }
}
