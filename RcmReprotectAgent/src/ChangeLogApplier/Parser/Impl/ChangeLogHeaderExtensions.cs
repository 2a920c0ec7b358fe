/*
 * Converts version-1 change-log records into their version-2 forms through extension methods, one
 * each for the volume header, the timestamp record and the dirty block. Each method builds a new
 * V2 value from its V1 input. Nested contract objects are passed through
 * RcmDataContractUtils.RcmDeepClone rather than assigned. Fields with no V1 source get fixed
 * values.
 */
using System;
using System.Collections.Generic;
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using RcmContract;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Impl
{
    public static class ChangeLogHeaderExtensions
    {
        public static SvdHeaderV2 ToSvdHeaderV2(this SvdHeaderV1 headerv1)
        {
            SvdHeaderV2 hdrV2 = default(SvdHeaderV2);
            // The V1 checksum is copied into a new 16-byte array. CopyTo throws if the source is
            // longer, and a shorter source leaves trailing zero bytes.
            hdrV2.Md5Checksum = new byte[16];
            headerv1.Md5Checksum.CopyTo(hdrV2.Md5Checksum, 0);
            // The version is always stamped 2.0, whatever the input held.
            hdrV2.Version.Major = 2;
            hdrV2.Version.Minor = 0;
            hdrV2.SvId = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.SvId);
            hdrV2.OriginHost = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.OriginHost);
            hdrV2.OriginVolumeGroup = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.OriginVolumeGroup);
            hdrV2.OriginVolume = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.OriginVolume);
            hdrV2.DestinationHost = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.DestinationHost);
            hdrV2.DestinationVolumeGroup = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.DestinationVolumeGroup);
            hdrV2.DestinationVolume = RcmDataContractUtils<SvdGuid>.RcmDeepClone(headerv1.DestinationVolume);
            return hdrV2;
        }
        public static SvdTimeStampV2 ToSvdTimeStampV2(this SvdTimeStampV1 timeStampv1)
        {
            // The nested header is deep-cloned, while the sequence number and tick count are
            // copied as plain values.
            var tsv2 = new SvdTimeStampV2
            {
                TimeStampHeader = RcmDataContractUtils<SvdTimeStampHeader>.RcmDeepClone(timeStampv1.TimeStampHeader),
                SequenceNumber = timeStampv1.SequenceNumber,
                TimeInHundNanoSecondsFromJan1601 = timeStampv1.TimeInHundNanoSecondsFromJan1601
            };

            return tsv2;
        }

        public static SvdDirtyBlockV2 ToSvdDirtyBlockV2(this SvdDirtyBlock drtdV1)
        {
            var db = new SvdDirtyBlockV2
            {
                Length = (UInt32)drtdV1.Length,
                VolumeOffset = drtdV1.VolumeOffset,
                SequenceNumberDelta = 0,
                TimeDelta = 0,
            };
            return db;
        }
    }
}
