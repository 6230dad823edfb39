namespace FlashUtility.Tests
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Xunit;
    using static DismApi.NativeMethods;

    /// <summary>
    /// Tests that the DISM image records are read as MainWindow.imageInfo reads them.
    /// </summary>
    public class DismImageInfoTests
    {
        /// <summary>
        /// Two packed records back to back, as DismGetImageInfo hands them over, come back field by field.
        /// </summary>
        [Fact]
        public void ReadsPackedImageRecordsBackToBack()
        {
            IntPtr first = Marshal.StringToHGlobalUni("Windows 10 Home");
            IntPtr second = Marshal.StringToHGlobalUni("Windows 10 Pro");
            byte[] records;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteRecord(writer, 1, first, (uint)DismProcessorArchitecture.IA32);
                WriteRecord(writer, 2, second, (uint)DismProcessorArchitecture.AMD64);
                writer.Flush();
                records = stream.ToArray();
            }

            IntPtr imageInfo = Marshal.AllocHGlobal(records.Length);
            try
            {
                Marshal.Copy(records, 0, imageInfo, records.Length);

                // A wrong layout fails here, before stray pointers are read as strings.
                int size = Marshal.SizeOf(new DismImageInfo());
                Assert.Equal(records.Length / 2, size);

                DismImageInfo[] structImages = new DismImageInfo[2];
                for (int i = 0; i < 2; i++)
                {
                    structImages[i] = (DismImageInfo)Marshal.PtrToStructure(new IntPtr(imageInfo.ToInt64() + (i * size)), typeof(DismImageInfo));
                }

                Assert.Equal(1u, structImages[0].ImageIndex);
                Assert.Equal("Windows 10 Home", structImages[0].ImageDescription);
                Assert.Equal(DismProcessorArchitecture.IA32, structImages[0].Architecture);
                Assert.Equal(2u, structImages[1].ImageIndex);
                Assert.Equal("Windows 10 Pro", structImages[1].ImageDescription);
                Assert.Equal(DismProcessorArchitecture.AMD64, structImages[1].Architecture);
            }
            finally
            {
                Marshal.FreeHGlobal(imageInfo);
                Marshal.FreeHGlobal(first);
                Marshal.FreeHGlobal(second);
            }
        }

        // Writes one DismImageInfo as dismapi.h lays it out under #pragma pack(push, 1).
        private static void WriteRecord(BinaryWriter writer, uint index, IntPtr description, uint architecture)
        {
            writer.Write(0);                    // ImageType
            writer.Write(index);                // ImageIndex
            WritePointer(writer, IntPtr.Zero);  // ImageName
            WritePointer(writer, description);  // ImageDescription
            writer.Write(0UL);                  // ImageSize
            writer.Write(architecture);         // Architecture
            for (int i = 0; i < 6; i++)
            {
                WritePointer(writer, IntPtr.Zero); // ProductName, EditionId, InstallationType, Hal, ProductType, ProductSuite
            }

            for (int i = 0; i < 5; i++)
            {
                writer.Write(0u);               // MajorVersion, MinorVersion, Build, SpBuild, SpLevel
            }

            writer.Write(0);                    // Bootable
            WritePointer(writer, IntPtr.Zero);  // SystemRoot
            WritePointer(writer, IntPtr.Zero);  // Language
            writer.Write(0u);                   // LanguageCount
            writer.Write(0u);                   // DefaultLanguageIndex
            WritePointer(writer, IntPtr.Zero);  // CustomizedInfo
        }

        private static void WritePointer(BinaryWriter writer, IntPtr value)
        {
            if (IntPtr.Size == 8)
            {
                writer.Write(value.ToInt64());
            }
            else
            {
                writer.Write(value.ToInt32());
            }
        }
    }
}
