using System.Runtime.InteropServices;
using System.Text;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Contract
{
    // The records of a differential file, little-endian and packed: BinaryReaderExtensions reads
    // them field by field in declaration order and advances by Marshal.SizeOf, so no padding.

    /// <summary>
    /// Four-byte tag, e.g. "DRTL" or "SVD2".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MetadataIdentifierBytes
    {
        public byte B1;
        public byte B2;
        public byte B3;
        public byte B4;

        public string GetTag()
        {
            return Encoding.ASCII.GetString(new[] { this.B1, this.B2, this.B3, this.B4 });
        }

        public override string ToString()
        {
            return this.GetTag();
        }
    }

    /// <summary>
    /// Prefix of every record: its tag, a count (e.g. of dirty blocks, or of bytes for SKIP) and
    /// flags (the byte length of the bookmarks for USER). 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdPrefix
    {
        public MetadataIdentifierBytes Tag;
        public uint Count;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdVersionInfo
    {
        public uint Major;
        public uint Minor;

        /// <summary>
        /// Major in the high half, so versions compare as numbers: 2.0 gives 0x20000.
        /// </summary>
        public uint ToUint()
        {
            return (this.Major << 16) | (this.Minor & 0xFFFF);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdGuid
    {
        public uint Data1;
        public ushort Data2;
        public ushort Data3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;
    }

    /// <summary>
    /// SVD1 header, 128 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdHeaderV1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Md5Checksum;
        public SvdGuid SvId;
        public SvdGuid OriginHost;
        public SvdGuid OriginVolumeGroup;
        public SvdGuid OriginVolume;
        public SvdGuid DestinationHost;
        public SvdGuid DestinationVolumeGroup;
        public SvdGuid DestinationVolume;
    }

    /// <summary>
    /// SVD2 header, 136 bytes: the version comes first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdHeaderV2
    {
        public SvdVersionInfo Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Md5Checksum;
        public SvdGuid SvId;
        public SvdGuid OriginHost;
        public SvdGuid OriginVolumeGroup;
        public SvdGuid OriginVolume;
        public SvdGuid DestinationHost;
        public SvdGuid DestinationVolumeGroup;
        public SvdGuid DestinationVolume;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdTimeStampHeader
    {
        public ushort StreamRecType;
        public byte Flags;
        public byte Length;
    }

    /// <summary>
    /// TSFC/TSLC, 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdTimeStampV1
    {
        public SvdTimeStampHeader TimeStampHeader;
        public uint SequenceNumber;
        public ulong TimeInHundNanoSecondsFromJan1601;
    }

    /// <summary>
    /// TFV2/TLV2, 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdTimeStampV2
    {
        public SvdTimeStampHeader TimeStampHeader;
        public ulong SequenceNumber;
        public ulong TimeInHundNanoSecondsFromJan1601;
    }

    /// <summary>
    /// DRTD dirty block, 16 bytes; its data follows it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdDirtyBlock
    {
        public ulong Length;
        public ulong VolumeOffset;
    }

    /// <summary>
    /// DDV2/DDV3 dirty block, 20 bytes. DDV2 puts each block's data after it, DDV3 puts all
    /// blocks first and then their data in the same order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdDirtyBlockV2
    {
        public uint Length;
        public ulong VolumeOffset;
        public uint SequenceNumberDelta;
        public uint TimeDelta;
    }

    /// <summary>
    /// DATA: where the DDV3 changes lie in the file (offsets from the file start), 24 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SvdDataInfo
    {
        public ulong StartOffset;
        public ulong Length;
        public ulong EndOffset;
    }

    /// <summary>
    /// Bookmark stream record header; Length counts the header too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StreamRecordHeader4B
    {
        public ushort StreamRecType;
        public byte Flags;
        public byte Length;
    }

    /// <summary>
    /// Bookmark stream record header when flag bit 0 is set: a 32-bit length follows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StreamRecordHeader8B
    {
        public ushort StreamRecType;
        public byte Flags;
        public byte Reserved;
        public uint Length;
    }
}
