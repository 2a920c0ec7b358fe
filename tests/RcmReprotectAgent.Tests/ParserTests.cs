/*
 * Tests the reprotect agent's differential file parser, bookmark parser, change record splitter
 * and file name ordering on files built in memory by DifferentialFileWriter. Parse wraps the bytes
 * in a DifferentialFile and a DownloadedDifferentialFile over an in-memory stream. It then runs
 * DifferentialFileParser with Windows-source settings, and malformed files must raise
 * RcmAgentException with the parsing-failed code. ChangeRecord takes (length, volume offset, file
 * offset) and Text prints it as offset+length@fileOffset, so expected batches read directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RcmAgentCommonLib.ErrorHandling;
using RcmAgentCommonLib.LoggerInterface;
using RcmAgentCommonLib.Storage.Contract;
using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
using RcmReprotectAgent.ChangeLogApplier.Downloader.Impl;
using RcmReprotectAgent.ChangeLogApplier.Enumerator.Impl;
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
using RcmReprotectAgent.ChangeLogApplier.Parser.Impl;
using RcmReprotectAgent.ChangeLogApplier.Utilities;
using RcmReprotectAgent.LoggerInterface;
using Xunit;
using W = DifferentialFileWriter;

public class ParserTests
{
    private const ulong T0 = 132000000000000000;
    private const ushort CrashTag = (ushort)StreamRecordTags.StreamRecTypeCrashTag;
    private static readonly RcmAgentCommonLogger<LogContext> Log =
        new RcmAgentCommonLogger<LogContext>("RcmReprotectAgent.Tests", Path.GetTempPath(), "RcmReprotectAgent.Tests.log");
    /// <summary>
    /// 600 bytes counting up and wrapping at 256, so a slice taken from the wrong place would not
    /// match.
    /// </summary>
    private static readonly byte[] Data = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();

    /// <summary>
    /// A log file known only by its name and payload size; GetReader is never reached because the
    /// bytes are handed over as a stream.
    /// </summary>
    private class MemoryLogFile : IChangeLogFile
    {
        public MemoryLogFile(string name, ulong payloadSize) { Name = name; PayloadSize = payloadSize; }
        public string Name { get; }
        public string ProcessingState => "Completed";
        public ulong PayloadSize { get; }
        public IFileReader GetReader() => throw new NotSupportedException();
    }

    private static IReadyToApplyDifferentialFile Parse(byte[] bytes, string name)
    {
        var file = new DifferentialFile(new MemoryLogFile(name, (ulong)bytes.Length), Log);
        // The stream is read-only but publicly visible, which lets its underlying buffer be
        // fetched with GetBuffer.
        var downloaded = new DownloadedDifferentialFile(file, new MemoryStream(bytes, 0, bytes.Length, false, true), Log);
        return new DifferentialFileParser(new CancellationTokenSource(), CancellationToken.None, new ManualResetEvent(false), Log)
            .Parse(downloaded, new DifferentialFileParserSettings(SvOsVal.SvWinOs, false));
    }

    /// <summary>
    /// Names a file ending at (endTime, endSeq) whose predecessor ended at (T0 - 1, 9), for the
    /// parser to compare with the file's last change stamp.
    /// </summary>
    private static string Name(ulong endTime, ulong endSeq) => W.FileName(endTime, endSeq, 0, T0 - 1, 9, 0);

    private static void AssertRejected(byte[] bytes, string name)
    {
        var ex = Assert.Throws<RcmAgentException>(() => Parse(bytes, name));
        Assert.Equal(ErrorCode.DifferentialFileParsingFailed, ex.ErrorCode);
    }

    private static byte[] Bookmark(ushort tagType, string text) => W.Bookmark(tagType, Encoding.ASCII.GetBytes(text));

    [Fact]
    public void ParsesChangesAndBookmarksOfAWrittenFile()
    {
        // A 3600 lifetime record, then a crash tag whose text ends in two NUL characters; they
        // come back as one bookmark with the NULs trimmed.
        var bookmarks = W.Bookmark((ushort)StreamRecordTags.StreamRecTypeLifetime, BitConverter.GetBytes(3600UL))
            .Concat(Bookmark(CrashTag, "final-bookmark\0\0")).ToArray();
        // 600 bytes at volume 4096 with deltas (1, 10), then 512 bytes at 0 with deltas (2, 20),
        // so the last change lands on the end stamp (T0 + 20, 12).
        var bytes = W.Write(T0, 10, T0 + 20, 12,
            new[] { new W.Change(4096, Data, 1, 10), new W.Change(0, Data.Take(512).ToArray(), 2, 20) }, bookmarks);

        var metadata = Parse(bytes, Name(T0 + 20, 12)).ParsedDifferentialMetadata;

        Assert.Equal(new ulong[] { 4096, 0 }, metadata.ChangeRecords.Select(r => r.VolumeOffset));
        var first = metadata.ChangeRecords[0];
        // FileOffset indexes the whole file, so slicing the written bytes there gives back the
        // change's data.
        Assert.Equal(Data, bytes.Skip((int)first.FileOffset).Take((int)first.Length));
        var bookmark = Assert.Single(metadata.BookMarks);
        Assert.Equal(("final-bookmark", "CRASH", 3600UL), (bookmark.TagGuid, bookmark.AppName, bookmark.TagLifeTime));
        Assert.Equal(12UL, metadata.TimeStampLastChange.SequenceNumber);
    }

    [Fact]
    public void RejectsFileWithoutPayloadStartTag() =>
        AssertRejected(W.Write(T0, 10, T0 + 5, 11, new[] { new W.Change(0, Data, 1, 5) }, null, "SVD2"), Name(T0 + 5, 11));

    [Fact]
    public void RejectsDecreasingSequenceDelta() =>
        AssertRejected(W.Write(T0, 10, T0 + 5, 11, new[] { new W.Change(0, Data, 2, 1), new W.Change(1024, Data, 1, 5) }), Name(T0 + 5, 11));

    [Fact]
    public void RejectsEndSequenceThatTheLastChangeDoesNotReach() =>
        AssertRejected(W.Write(T0, 10, T0 + 5, 15, new[] { new W.Change(0, Data, 1, 5) }), Name(T0 + 5, 15));

    [Fact]
    public void RejectsEndTimeThatDiffersFromTheFileName() =>
        AssertRejected(W.Write(T0, 10, T0 + 5, 11, new[] { new W.Change(0, Data, 1, 5) }), Name(T0 + 6, 11));

    [Fact]
    public void SystemLevelRecordMarksLaterBookmarksAndAMalformedRecordEndsTheStream()
    {
        // The third record claims 2 bytes, less than its own 4-byte header.
        var buffer = W.Bookmark((ushort)StreamRecordTags.StreamRecTypeSystemLevel, new byte[0])
            .Concat(Bookmark(CrashTag, "first")).Concat(new byte[] { 0x2D, 0x01, 0, 2 }).Concat(Bookmark(CrashTag, "second")).ToArray();

        // Records are a data-less system-level marker, crash tag "first", the malformed record and
        // crash tag "second"; only "first" comes back, flagged system-level, since parsing stops
        // at the bad record.
        var bookmark = Assert.Single(BookmarkTagParser.Parse(buffer, Log));

        Assert.Equal("first", bookmark.TagGuid);
        Assert.True(bookmark.IsSystemLevelTag);
    }

    [Fact]
    public void NewerChangeSplitsTheOlderChangeItLiesIn()
    {
        // The older 1000-byte change at 0 (file 5000) is cut around the newer 200 bytes at 400
        // into 0..400 and 600..1000, the second piece reading from 5000 + 600 = 5600.
        var records = new List<ChangeRecord> { new ChangeRecord(1000, 0, 5000), new ChangeRecord(200, 400, 9000) };

        // These limits are large enough for all three pieces to fit one batch.
        ChangeLogApplierUtilities.ConstructNonOverlappingChangeRecords(records, 64, 1 << 20, 1 << 20, out var batches);

        Assert.Equal(new[] { "0+400@5000", "600+400@5600", "400+200@9000" }, Assert.Single(batches).Select(Text));
    }

    [Fact]
    public void NewerChangeTrimsAndDropsOlderChangesThenBatchesByCountAndLength()
    {
        var records = new List<ChangeRecord>
        {
            new ChangeRecord(100, 0, 0), new ChangeRecord(100, 150, 100), new ChangeRecord(100, 300, 200), new ChangeRecord(300, 50, 300)
        };

        // The newest change, 50..350, cuts the first to 0..50, hides 150..250 entirely and trims
        // the third to 350..400 at file 200 + 50 = 250; its 300 bytes come out as 200 + 100 (file
        // 300 and 500), two records a batch.
        ChangeLogApplierUtilities.ConstructNonOverlappingChangeRecords(records, 2, 1 << 20, 200, out var batches);

        Assert.Equal(new[] { "0+50@0 350+50@250", "50+200@300 250+100@500" }, batches.Select(b => string.Join(" ", b.Select(Text))));
    }

    [Fact]
    public void DifferentialFilesOrderByEndTimeThenSequenceThenContinuation()
    {
        var names = new[] { W.FileName(T0 + 2, 1, 0, T0, 5, 0), W.FileName(T0 + 1, 7, 1, T0, 5, 0), W.FileName(T0 + 1, 7, 0, T0, 5, 0), W.FileName(T0 + 1, 3, 0, T0, 5, 0) };
        var files = names.Select(n => new DifferentialFile(new MemoryLogFile(n, 0), Log)).ToList();

        files.Sort();

        // End time sorts first (T0 + 1 before T0 + 2), then sequence (3 before 7), then
        // continuation id (0 before 1).
        Assert.Equal(new[] { names[3], names[2], names[1], names[0] }, files.Select(f => f.DifferentialFileName));
        Assert.Equal((T0, 5UL, "W"), (files[0].PrevEndTime, files[0].PrevEndTimeSequenceNumber, files[0].WriteOrderMode));
        // A name not in the diff_ form cannot be parsed into ordering fields.
        Assert.Throws<FormatException>(() => new DifferentialFile(new MemoryLogFile("stray.bin", 0), Log));
    }

    private static string Text(ChangeRecord r) => $"{r.VolumeOffset}+{r.Length}@{r.FileOffset}";
}
