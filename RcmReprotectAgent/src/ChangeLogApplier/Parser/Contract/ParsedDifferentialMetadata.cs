using System;
using System.Collections.Generic;
using RcmContract;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Contract
{
    /// <summary>
    /// Settings the parser takes per file.
    /// </summary>
    public class DifferentialFileParserSettings
    {
        public DifferentialFileParserSettings(SvOsVal sourceOperatingSytem, bool debugLoggingEnabled)
        {
            this.SourceOperatingSytem = sourceOperatingSytem;
            this.DebugLoggingEnabled = debugLoggingEnabled;
        }

        /// <summary>
        /// Non-Windows sources stamp their times from the Unix epoch.
        /// </summary>
        public SvOsVal SourceOperatingSytem { get; }

        public bool DebugLoggingEnabled { get; }
    }

    /// <summary>
    /// What the parser found in one differential file.
    /// </summary>
    public class ParsedDifferentialMetadata : IDisposable
    {
        public ulong StartOffset { get; set; }

        public ulong EndOffset { get; set; }

        public ulong LengthOfDataChanges { get; set; }

        public SvOsVal SourceVmOperatingSystemType { get; set; }

        /// <summary>
        /// A version 1 header is kept in its version 2 form.
        /// </summary>
        public SvdHeaderV2 Header { get; set; }

        public SvdTimeStampV2 TimeStampFirstChange { get; set; }

        public SvdTimeStampV2 TimeStampLastChange { get; set; }

        public List<SvdBookmark> BookMarks { get; } = new List<SvdBookmark>();

        /// <summary>
        /// In file order, which is the order the source wrote them.
        /// </summary>
        public List<ChangeRecord> ChangeRecords { get; } = new List<ChangeRecord>();

        public void Dispose()
        {
            this.BookMarks.Clear();
            this.ChangeRecords.Clear();
        }

        public override string ToString()
        {
            return $"Version: {this.Header.Version.Major}.{this.Header.Version.Minor}, " +
                   $"first change: {this.TimeStampFirstChange.TimeInHundNanoSecondsFromJan1601}/{this.TimeStampFirstChange.SequenceNumber}, " +
                   $"last change: {this.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601}/{this.TimeStampLastChange.SequenceNumber}, " +
                   $"bookmarks: {this.BookMarks.Count}, change records: {this.ChangeRecords.Count}, " +
                   $"data: {this.LengthOfDataChanges} bytes, offsets {this.StartOffset}-{this.EndOffset}.";
        }
    }

    /// <summary>
    /// A bookmark (tag) issued on the source; TagGuid is the tag's text.
    /// </summary>
    public class SvdBookmark
    {
        public SvdBookmark(ushort tagType, string tagGuid, string appName, string writerName, bool isSystemLevelTag, ulong tagLifeTime)
        {
            this.TagType = tagType;
            this.TagGuid = tagGuid;
            this.AppName = appName;
            this.WriterName = writerName;
            this.IsSystemLevelTag = isSystemLevelTag;
            this.TagLifeTime = tagLifeTime;
        }

        public ushort TagType { get; }

        public string TagGuid { get; }

        public string AppName { get; }

        /// <summary>
        /// Name from the last new-writer record before this bookmark.
        /// </summary>
        public string WriterName { get; }

        public bool IsSystemLevelTag { get; }

        public ulong TagLifeTime { get; }

        public override string ToString()
        {
            return RcmDataContractUtils.JsonSerialize(this);
        }
    }

    /// <summary>
    /// One change: Length bytes at VolumeOffset on the disk, taken from FileOffset in the
    /// downloaded file. The overlap helpers compare this (newer) record with an older one and give
    /// the parts of the older one that this record leaves uncovered.
    /// </summary>
    public class ChangeRecord
    {
        public ChangeRecord(uint length, ulong volumeOffset, ulong fileOffset, uint sequenceDelta = 0, uint timeDelta = 0, uint fileId = 0)
        {
            this.Length = length;
            this.VolumeOffset = volumeOffset;
            this.FileOffset = fileOffset;
            this.SequenceDelta = sequenceDelta;
            this.TimeDelta = timeDelta;
            this.FileId = fileId;
        }

        public uint Length { get; }

        public ulong VolumeOffset { get; }

        public ulong FileOffset { get; }

        public uint SequenceDelta { get; }

        public uint TimeDelta { get; }

        public uint FileId { get; }

        private ulong End => this.VolumeOffset + this.Length;

        public bool Disjoint(ChangeRecord older)
        {
            return this.End <= older.VolumeOffset || older.End <= this.VolumeOffset;
        }

        public bool Contains(ChangeRecord older)
        {
            return this.VolumeOffset <= older.VolumeOffset && older.End <= this.End;
        }

        /// <summary>
        /// This record covers the start of the older one and ends inside it.
        /// </summary>
        public bool RightOverlap(ChangeRecord older, out ChangeRecord higherPart)
        {
            bool overlaps = this.VolumeOffset <= older.VolumeOffset && this.End > older.VolumeOffset && this.End < older.End;
            higherPart = overlaps ? older.Part(this.End, older.End) : null;
            return overlaps;
        }

        /// <summary>
        /// This record starts inside the older one and covers its end.
        /// </summary>
        public bool LeftOverlap(ChangeRecord older, out ChangeRecord lowerPart)
        {
            bool overlaps = this.VolumeOffset > older.VolumeOffset && this.VolumeOffset < older.End && this.End >= older.End;
            lowerPart = overlaps ? older.Part(older.VolumeOffset, this.VolumeOffset) : null;
            return overlaps;
        }

        /// <summary>
        /// This record lies inside the older one; either part may be empty.
        /// </summary>
        public bool IsContained(ChangeRecord older, out ChangeRecord lowerPart, out ChangeRecord higherPart)
        {
            bool contained = older.VolumeOffset <= this.VolumeOffset && this.End <= older.End;
            lowerPart = contained ? older.Part(older.VolumeOffset, this.VolumeOffset) : null;
            higherPart = contained ? older.Part(this.End, older.End) : null;
            return contained;
        }

        public override string ToString()
        {
            return $"[VolumeOffset: {this.VolumeOffset}, Length: {this.Length}, FileOffset: {this.FileOffset}, " +
                   $"SequenceDelta: {this.SequenceDelta}, TimeDelta: {this.TimeDelta}]";
        }

        private ChangeRecord Part(ulong start, ulong end)
        {
            return new ChangeRecord((uint)(end - start), start, this.FileOffset + (start - this.VolumeOffset), this.SequenceDelta, this.TimeDelta, this.FileId);
        }
    }
}
