/*
 * Decodes fixed-layout change-log and bookmark structures from a BinaryReader, with one Read
 * overload per struct that fills the fields in on-disk order. Composite overloads (prefix,
 * headers, timestamps) call the smaller overloads for their nested members, and C# overload
 * resolution picks each one from the type of the out argument. Every overload returns the struct's
 * unmanaged size from Marshal.SizeOf, which depends on the type's layout rather than on how far
 * the reader advanced.
 */
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Impl
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    public static class BinaryReaderExtensions
    {
        /// <summary>
        /// Reads two 32-bit values, Major then Minor, which consumes 8 bytes.
        /// </summary>
        public static uint Read(this BinaryReader reader, out SvdVersionInfo versionInfo)
        {
            versionInfo = new SvdVersionInfo
            {
                Major = reader.ReadUInt32(),
                Minor = reader.ReadUInt32()
            };

            return (uint)Marshal.SizeOf(versionInfo);
        }

        /// <summary>
        /// Consumes GUID fields in order: one 32-bit value, two 16-bit values, then 8 raw bytes.
        /// ReadBytes returns a shorter array instead of throwing when fewer than 8 bytes remain.
        /// </summary>
        public static uint Read(this BinaryReader reader, out SvdGuid guid)
        {
            guid = new SvdGuid
            {
                Data1 = reader.ReadUInt32(),
                Data2 = reader.ReadUInt16(),
                Data3 = reader.ReadUInt16(),
                Data4 = reader.ReadBytes(8)
            };

            return (uint)Marshal.SizeOf(guid);
        }

        public static uint Read(this BinaryReader reader, out MetadataIdentifierBytes metadataIdentifierBytes)
        {
            metadataIdentifierBytes = new MetadataIdentifierBytes
            {
                B1 = reader.ReadByte(),
                B2 = reader.ReadByte(),
                B3 = reader.ReadByte(),
                B4 = reader.ReadByte()
            };

            return (uint)Marshal.SizeOf(metadataIdentifierBytes);
        }

        public static uint Read(this BinaryReader reader, out SvdPrefix prefix)
        {
            prefix = new SvdPrefix();

            // The tag is read first through the overload that matches its field type, so the
            // prefix layout is tag, then Count, then Flags.
            reader.Read(out prefix.Tag);
            prefix.Count = reader.ReadUInt32();
            prefix.Flags = reader.ReadUInt32();

            return (uint)Marshal.SizeOf(prefix);
        }

        public static uint Read(this BinaryReader reader, out SvdHeaderV1 header)
        {
            header = new SvdHeaderV1();

            // The checksum bytes come first; their length is taken from ChangeLogParserConstants.
            // The identifier and six endpoint fields follow, each decoded by the overload matching
            // its field type.
            header.Md5Checksum = reader.ReadBytes(ChangeLogParserConstants.Md5ByteLength);
            reader.Read(out header.SvId);
            reader.Read(out header.OriginHost);
            reader.Read(out header.OriginVolumeGroup);
            reader.Read(out header.OriginVolume);
            reader.Read(out header.DestinationHost);
            reader.Read(out header.DestinationVolumeGroup);
            reader.Read(out header.DestinationVolume);

            return (uint)Marshal.SizeOf(header);
        }

        public static uint Read(this BinaryReader reader, out SvdHeaderV2 header)
        {
            header = new SvdHeaderV2();

            // Unlike V1, the V2 layout puts a version record before the checksum; the remaining
            // fields follow in the same order as V1.
            reader.Read(out header.Version);
            header.Md5Checksum = reader.ReadBytes(ChangeLogParserConstants.Md5ByteLength);
            reader.Read(out header.SvId);
            reader.Read(out header.OriginHost);
            reader.Read(out header.OriginVolumeGroup);
            reader.Read(out header.OriginVolume);
            reader.Read(out header.DestinationHost);
            reader.Read(out header.DestinationVolumeGroup);
            reader.Read(out header.DestinationVolume);

            return (uint)Marshal.SizeOf(header);
        }

        public static uint Read(this BinaryReader reader, out SvdTimeStampHeader timeStampHeader)
        {
            timeStampHeader = new SvdTimeStampHeader();

            // Same byte layout as StreamRecordHeader4B: a 16-bit type, an 8-bit flags byte and an
            // 8-bit length, 4 bytes in all.
            timeStampHeader.StreamRecType = reader.ReadUInt16();
            timeStampHeader.Flags = reader.ReadByte();
            timeStampHeader.Length = reader.ReadByte();

            return (uint)Marshal.SizeOf(timeStampHeader);
        }

        public static uint Read(this BinaryReader reader, out SvdTimeStampV1 timeStamp)
        {
            timeStamp = new SvdTimeStampV1();

            reader.Read(out timeStamp.TimeStampHeader);
            timeStamp.SequenceNumber = reader.ReadUInt32();
            timeStamp.TimeInHundNanoSecondsFromJan1601 = reader.ReadUInt64();

            return (uint)Marshal.SizeOf(timeStamp);
        }

        public static uint Read(this BinaryReader reader, out SvdTimeStampV2 timeStamp)
        {
            timeStamp = new SvdTimeStampV2();

            reader.Read(out timeStamp.TimeStampHeader);
            // V1 stores a 32-bit sequence number after the 4-byte header; V2 widens it to 64 bits,
            // so a V2 timestamp uses 4 more bytes of the stream.
            timeStamp.SequenceNumber = reader.ReadUInt64();
            timeStamp.TimeInHundNanoSecondsFromJan1601 = reader.ReadUInt64();

            return (uint)Marshal.SizeOf(timeStamp);
        }

        public static uint Read(this BinaryReader reader, out SvdDirtyBlock dirtyBlock)
        {
            dirtyBlock = new SvdDirtyBlock();

            dirtyBlock.Length = reader.ReadUInt64();
            dirtyBlock.VolumeOffset = reader.ReadUInt64();

            return (uint)Marshal.SizeOf(dirtyBlock);
        }

        public static uint Read(this BinaryReader reader, out SvdDirtyBlockV2 dirtyBlock)
        {
            dirtyBlock = new SvdDirtyBlockV2();

            // The V2 block narrows the length to 32 bits and adds 32-bit sequence-number and time
            // deltas, reading 4 + 8 + 4 + 4 = 20 bytes.
            dirtyBlock.Length = reader.ReadUInt32();
            dirtyBlock.VolumeOffset = reader.ReadUInt64();
            dirtyBlock.SequenceNumberDelta = reader.ReadUInt32();
            dirtyBlock.TimeDelta = reader.ReadUInt32();

            return (uint)Marshal.SizeOf(dirtyBlock);
        }

        public static uint Read(this BinaryReader reader, out SvdDataInfo dataInfo)
        {
            dataInfo = new SvdDataInfo();

            dataInfo.StartOffset = reader.ReadUInt64();
            dataInfo.Length = reader.ReadUInt64();
            dataInfo.EndOffset = reader.ReadUInt64();

            return (uint)Marshal.SizeOf(dataInfo);
        }

        public static uint Read(this BinaryReader reader, out StreamRecordHeader4B streamRecordHeader)
        {
            streamRecordHeader = new StreamRecordHeader4B();
            streamRecordHeader.StreamRecType = reader.ReadUInt16();
            streamRecordHeader.Flags = reader.ReadByte();
            streamRecordHeader.Length = reader.ReadByte();

            return (uint)Marshal.SizeOf(streamRecordHeader);
        }

        public static uint Read(this BinaryReader reader, out StreamRecordHeader8B streamRecordHeader)
        {
            streamRecordHeader = new StreamRecordHeader8B();
            // The 8-byte form keeps the 4-byte form's type and flags, then has a reserved byte and
            // a 32-bit length in place of the 8-bit one: 2 + 1 + 1 + 4 = 8 bytes.
            streamRecordHeader.StreamRecType = reader.ReadUInt16();
            streamRecordHeader.Flags = reader.ReadByte();
            streamRecordHeader.Reserved = reader.ReadByte();
            streamRecordHeader.Length = reader.ReadUInt32();

            return (uint)Marshal.SizeOf(streamRecordHeader);
        }
    }
}
