using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Impl
{
    using System.Runtime.InteropServices;
    using global::LoggerInterface;

    /// <summary>
    /// Engine class to parse the bookamrk buffer to extract the streams
    /// </summary>
    public class BookmarkStreamEngine
    {
        /// <summary>
        /// This is a cursor over a caller-owned buffer. The index only ever moves forward, and each
        /// successful read advances it by exactly the bytes it consumed.
        /// </summary>
        private byte[] streamBuffer;
        private ulong streamIndex;
        private TagStreamState streamState;
        private ILogger logger = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="BookmarkStreamEngine" /> class
        /// </summary>
        /// <param name="streamBuffer">Buffer containing the list of stream records</param>
        /// <param name="tracer">Instance of ILogger class</param>
        public BookmarkStreamEngine(byte[] streamBuffer, ILogger tracer = null)
        {
            // Logging calls are not null-checked, so although tracer is optional, a null logger
            // fails on the first read.
            this.logger = tracer;
            this.streamBuffer = streamBuffer;
            this.streamIndex = 0;

            this.InitializeStreamEngine();
        }

        /// <summary>
        /// Setter method for Stream State
        /// </summary>
        /// <param name="state">TagStreamState</param>
        public void SetStreamState(TagStreamState state)
        {
            // The engine does not enforce transitions itself; the caller drives the header/data
            // alternation, and the reads only assert on the expected state.
            this.streamState = state;
        }

        /// <summary>
        /// Getter method for StreamState
        /// </summary>
        /// <returns>TagStreamState</returns>
        public TagStreamState GetStreamState()
        {
            return this.streamState;
        }

        /// <summary>
        /// Method to get StreamRecordHeader
        /// </summary>
        /// <param name="tagType">Tag Type</param>
        /// <param name="recordLength">Record Length</param>
        /// <returns>True or False based on state of bookmark engine</returns>
        public bool GetRecordHeader(out ushort tagType, out ulong recordLength)
        {
            tagType = 0;
            recordLength = 0;

            if (this.EndOfStream())
            {
                return false;
            }

            this.logger.DebugAssert(CallInfo.Site(), this.streamIndex < (ulong)this.streamBuffer.Length, "Index out of bounds.");
            this.logger.DebugAssert(CallInfo.Site(),
                this.streamState == TagStreamState.WaitingForHeader,
                string.Format("Expected stream state : '{0}', ", TagStreamState.WaitingForHeader) +
                string.Format("Actual state: '{0}'", this.streamState));

            int recordHeaderSize = Marshal.SizeOf(typeof(StreamRecordHeader4B));

            // Only the short 4-byte header is checked here. The extension bytes are checked
            // separately once flag bit 0 is known.
            if ((ulong)recordHeaderSize > this.RemainingBytes())
            {
                this.logger.LogError(CallInfo.Site(),
                    string.Format("Bookmark stream record header at '{0}' exceeds ", this.streamIndex) +
                    string.Format("end of stream '{0}'.", this.streamBuffer.Length));
                return false;
            }

            // The bytes are pinned so that PtrToStructure can read the header straight from the
            // copied array. The handle is freed immediately after the copy is made.
            GCHandle pinnedArray = GCHandle.Alloc(this.GetBytesFromStream((ulong)recordHeaderSize), GCHandleType.Pinned);
            StreamRecordHeader4B svdHeader4Byte = (StreamRecordHeader4B)Marshal.PtrToStructure(
                                                                                    pinnedArray.AddrOfPinnedObject(),
                                                                                    typeof(StreamRecordHeader4B));
            pinnedArray.Free();

            // bit 0 of flag is set, record size is present in next ulong
            int bitExt = ((svdHeader4Byte.Flags & ChangeLogParserConstants.LengthBit) == ChangeLogParserConstants.LengthBit) ? 1 : 0;

            ulong headerSize = (ulong)((bitExt != 0) ? Marshal.SizeOf(typeof(StreamRecordHeader8B)) : Marshal.SizeOf(typeof(StreamRecordHeader4B)));

            if (bitExt != 0)
            {
                // With the extension flag set, a 32-bit length follows the 4-byte header, for 8
                // header bytes in total; the 4-byte length field is then unused.
                if (4 > this.RemainingBytes())
                {
                    this.logger.LogError(CallInfo.Site(),
                        string.Format("Bookmark stream extended length at '{0}' exceeds ", this.streamIndex) +
                        string.Format("end of stream '{0}'.", this.streamBuffer.Length));
                    return false;
                }

                byte[] extended_length = this.GetBytesFromStream(4);

                recordLength = System.BitConverter.ToUInt32(extended_length, 0);
            }
            else
            {
                recordLength = svdHeader4Byte.Length;
            }

            // The stored length includes the header. For example, a plain record with length 12
            // has 8 data bytes, and one with extended length 20 has 12.
            if (recordLength < headerSize)
            {
                this.logger.LogError(CallInfo.Site(),
                    string.Format("Bookmark stream record length '{0}' is smaller than ", recordLength) +
                    string.Format("header size '{0}'.", headerSize));
                // The length is reset so that the caller never sees a value that could underflow.
                recordLength = 0;
                return false;
            }

            recordLength -= headerSize; // Only record data length should be asked to be advanced

            this.logger.LogInfo(CallInfo.Site(),
                string.Format("StreamRecordHeader Requested.Record length: '{0}, ", recordLength) +
                string.Format("TagType: '{0}'.", svdHeader4Byte.StreamRecType));
            tagType = svdHeader4Byte.StreamRecType;
            return true;
        }

        /// <summary>
        /// Getter method for streamRecordData
        /// </summary>
        /// <param name="buffer">this will hold buffer</param>
        /// <param name="length">length of current stream</param>
        /// <returns>True or False based on state of bookmark engine</returns>
        public bool GetRecordData(out byte[] buffer, ulong length)
        {
            buffer = null;
            // An empty buffer or exhausted index fails this check before a zero-length read could
            // succeed. As a result, a zero-length record at the very end stops parsing.
            if (this.EndOfStream())
            {
                return false;
            }

            this.logger.DebugAssert(CallInfo.Site(),
                this.streamState == TagStreamState.WaitingForData,
                string.Format("Expected stream state : '{0}', ", TagStreamState.WaitingForData) +
                string.Format("Actual state: '{0}'", this.streamState));

            this.logger.LogInfo(CallInfo.Site(),
                string.Format("StreamRecordData Requested. Record length: '{0}',", length) +
                string.Format("StreamPostition: '{0}'", this.streamIndex));

            // The caller's length is checked against the remaining bytes, so a corrupt length
            // fails here instead of throwing in Array.Copy.
            if (length > this.RemainingBytes())
            {
                this.logger.LogError(CallInfo.Site(),
                    string.Format("Bookmark stream length '{0}' at '{1}' exceeds ", length, this.streamIndex) +
                    string.Format("end of stream '{0}'.", this.streamBuffer.Length));
                return false;
            }

            buffer = this.GetBytesFromStream(length);
            return true;
        }

        /// <summary>
        /// Gets the number of bytes left in the stream
        /// </summary>
        /// <returns>Remaining byte count</returns>
        private ulong RemainingBytes()
        {
            ulong bufferLength = (ulong)this.streamBuffer.Length;
            // This is clamped at 0 so that an index past the end cannot wrap around in unsigned
            // arithmetic.
            return this.streamIndex >= bufferLength ? 0 : bufferLength - this.streamIndex;
        }

        /// <summary>
        /// Method to Initialize Stream engine
        /// </summary>
        private void InitializeStreamEngine()
        {
            this.streamState = TagStreamState.Uninitialized;
        }

        /// <summary>
        /// Method to Get Bytes from the stream
        /// </summary>
        /// <param name="length">Length of stream</param>
        /// <returns>Byte array</returns>
        private byte[] GetBytesFromStream(ulong length)
        {
            this.logger.DebugAssert(CallInfo.Site(),
                this.streamIndex + length <= (ulong)this.streamBuffer.Length,
                string.Format("Bookmark stream length '{0}' exceeds ", this.streamIndex + length) +
                string.Format("end of stream '{0}'.", this.streamBuffer.Length));

            byte[] buffer = new byte[length];
            // The int casts limit a single read to int.MaxValue bytes; callers bound length by
            // RemainingBytes first.
            System.Array.Copy(this.streamBuffer, (int)this.streamIndex, buffer, 0, (int)length);
            this.streamIndex = this.streamIndex + length;

            return buffer;
        }

        /// <summary>
        /// Checks if the bookmarkengine is at the end of the stream
        /// </summary>
        /// <returns>True or False</returns>
        private bool EndOfStream()
        {
            // NoMoreData also ends the stream, although no code here sets that state.
            if ((this.streamIndex >= (ulong)this.streamBuffer.Length) ||
                (this.streamState == TagStreamState.NoMoreData))
            {
                return true;
            }

            return false;
        }
    }
}
