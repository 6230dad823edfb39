namespace DismApi
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// P/Invoke declarations of the Windows DISM API (DismApi.dll). Each call returns its HRESULT.
    /// </summary>
    public static class NativeMethods
    {
        private const string DismDll = "DismApi.dll";

        /// <summary>
        /// Callback that DISM calls with the progress of a long operation.
        /// </summary>
        /// <param name="Current">Current progress value</param>
        /// <param name="Total">Total progress value</param>
        /// <param name="UserData">User data passed to the call</param>
        public delegate void DismProgressCallback(uint Current, uint Total, IntPtr UserData);

        /// <summary>
        /// Level of detail written to the DISM log file.
        /// </summary>
        public enum DismLogLevel
        {
            LogErrors = 0,
            LogErrorsWarnings,
            LogErrorsWarningsInfo
        }

        /// <summary>
        /// How DismMountImage identifies the image in the file.
        /// </summary>
        public enum DismImageIdentifier
        {
            ImageIndex = 0,
            ImageName
        }

        /// <summary>
        /// Processor architecture of an image, as the Windows PROCESSOR_ARCHITECTURE_* values.
        /// </summary>
        public enum DismProcessorArchitecture : uint
        {
            IA32 = 0,
            AMD64 = 9,
            None = 0xFFFF
        }

        /// <summary>
        /// Description of one image in a Windows image file, packed as DISM hands it over.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public struct DismImageInfo
        {
            public int ImageType;
            public uint ImageIndex;
            public string ImageName;
            public string ImageDescription;
            public ulong ImageSize;
            public DismProcessorArchitecture Architecture;
            public string ProductName;
            public string EditionId;
            public string InstallationType;
            public string Hal;
            public string ProductType;
            public string ProductSuite;
            public uint MajorVersion;
            public uint MinorVersion;
            public uint Build;
            public uint SpBuild;
            public uint SpLevel;
            public int Bootable;
            public string SystemRoot;
            public IntPtr Language;
            public uint LanguageCount;
            public uint DefaultLanguageIndex;
            public IntPtr CustomizedInfo;
        }

        /// <summary>
        /// Initializes the DISM API; it must succeed before any other call.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismInitialize(DismLogLevel LogLevel, string LogFilePath, string ScratchDirectory);

        /// <summary>
        /// Shuts the DISM API down again, so that a later DismInitialize can succeed.
        /// </summary>
        [DllImport(DismDll)]
        public static extern int DismShutdown();

        /// <summary>
        /// Gets the descriptions of all images in a Windows image file.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismGetImageInfo(string ImageFilePath, out IntPtr ImageInfo, out uint Count);

        /// <summary>
        /// Releases memory that a DISM call has allocated, such as the records of DismGetImageInfo.
        /// </summary>
        [DllImport(DismDll)]
        public static extern int DismDelete(IntPtr DismStructure);

        /// <summary>
        /// Mounts an image of a Windows image file into a folder.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismMountImage(
            string ImageFilePath,
            string MountPath,
            uint ImageIndex,
            string ImageName,
            DismImageIdentifier ImageIdentifier,
            uint Flags,
            IntPtr CancelEvent,
            DismProgressCallback Progress,
            IntPtr UserData);

        /// <summary>
        /// Opens a servicing session on a mounted image.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismOpenSession(string ImagePath, string WindowsDirectory, string SystemDrive, out uint Session);

        /// <summary>
        /// Adds a driver (.inf) to the image of a session.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismAddDriver(uint Session, string DriverPath, bool ForceUnsigned);

        /// <summary>
        /// Saves the changes of a session to its image.
        /// </summary>
        [DllImport(DismDll)]
        public static extern int DismCommitImage(uint Session, uint Flags, IntPtr CancelEvent, DismProgressCallback Progress, IntPtr UserData);

        /// <summary>
        /// Closes a servicing session.
        /// </summary>
        [DllImport(DismDll)]
        public static extern int DismCloseSession(uint Session);

        /// <summary>
        /// Unmounts the image mounted in a folder.
        /// </summary>
        [DllImport(DismDll, CharSet = CharSet.Unicode)]
        public static extern int DismUnmountImage(string MountPath, uint Flags, IntPtr CancelEvent, DismProgressCallback Progress, IntPtr UserData);
    }
}
