using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Writes test differential files in the layout the agent's parser reads (little-endian):
/// start tag, SVD2 header (version 2.0), TFV2 first change, USER bookmarks (if any), LODC with the
/// length of the DDV3 block, the DDV3 block (all dirty blocks, then their data), TLV2 last change.
/// Every record after the start tag has a 12-byte prefix: tag, count, flags.
/// </summary>
public static class DifferentialFileWriter
{
    public class Change
    {
        public Change(ulong volumeOffset, byte[] data, uint sequenceDelta = 0, uint timeDelta = 0)
        {
            VolumeOffset = volumeOffset;
            Data = data;
            SequenceDelta = sequenceDelta;
            TimeDelta = timeDelta;
        }

        public ulong VolumeOffset { get; }
        public byte[] Data { get; }
        public uint SequenceDelta { get; }
        public uint TimeDelta { get; }
    }

    /// <summary>
    /// Times are 100 ns units since 1601 (as a Windows source writes them); for the parser's
    /// checks the last change should be at (startTime + last TimeDelta, startSeq + last SequenceDelta).
    /// </summary>
    public static byte[] Write(ulong startTime, ulong startSeq, ulong endTime, ulong endSeq, IList<Change> changes,
        byte[] bookmarks = null, string startTag = "DRTL")
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes(startTag));
        Prefix(w, "SVD2", 1, 0);
        w.Write(2u);
        w.Write(0u);
        w.Write(new byte[16 + 7 * 16]);
        Prefix(w, "TFV2", 1, 0);
        TimeStamp(w, startSeq, startTime);
        if (bookmarks != null)
        {
            Prefix(w, "USER", 1, (uint)bookmarks.Length);
            w.Write(bookmarks);
        }

        Prefix(w, "LODC", 1, 0);
        w.Write((ulong)(12 + 20 * changes.Count + changes.Sum(c => c.Data.Length)));
        Prefix(w, "DDV3", (uint)changes.Count, 0);
        foreach (var c in changes)
        {
            w.Write((uint)c.Data.Length);
            w.Write(c.VolumeOffset);
            w.Write(c.SequenceDelta);
            w.Write(c.TimeDelta);
        }

        foreach (var c in changes)
        {
            w.Write(c.Data);
        }

        Prefix(w, "TLV2", 1, 0);
        TimeStamp(w, endSeq, endTime);
        return stream.ToArray();
    }

    /// <summary>
    /// One bookmark stream record for Write's bookmarks (concatenate several); its length counts
    /// its header, which takes the 8-byte form when the record would not fit a byte.
    /// </summary>
    public static byte[] Bookmark(ushort tagType, byte[] data)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        bool extended = data.Length + 4 > 255;
        w.Write(tagType);
        w.Write((byte)(extended ? 1 : 0));
        w.Write((byte)(extended ? 0 : data.Length + 4));
        if (extended)
        {
            w.Write((uint)data.Length + 8);
        }

        w.Write(data);
        return stream.ToArray();
    }

    /// <summary>
    /// A name in the form the agent reads ordering fields from; zero-padded so names sort in
    /// apply order.
    /// </summary>
    public static string FileName(ulong endTime, ulong endSeq, uint continuationId, ulong prevEndTime, ulong prevEndSeq,
        uint prevContinuationId, string writeOrderMode = "W")
    {
        return $"diff_{endTime:D20}_{endSeq:D20}_{continuationId:D10}_{prevEndTime:D20}_{prevEndSeq:D20}_" +
               $"{prevContinuationId:D10}_{writeOrderMode}_1_0_{endTime:D20}.dat";
    }

    private static void Prefix(BinaryWriter w, string tag, uint count, uint flags)
    {
        w.Write(Encoding.ASCII.GetBytes(tag));
        w.Write(count);
        w.Write(flags);
    }

    private static void TimeStamp(BinaryWriter w, ulong sequenceNumber, ulong time)
    {
        w.Write((ushort)0);
        w.Write((byte)0);
        w.Write((byte)20);
        w.Write(sequenceNumber);
        w.Write(time);
    }
}
