namespace RcmReprotectAgent.ChangeLogApplier.Parser.Impl
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using global::LoggerInterface;
    using RcmAgentCommonLib.ErrorHandling;
    using RcmReprotectAgent.ChangeLogApplier.Applier.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Applier.Impl;
    using RcmReprotectAgent.ChangeLogApplier.Downloader.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Enumerator.Contract;
    using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;
    using RcmReprotectAgent.Utilities;

    /// <summary>
    /// Defines Differential file parser.
    /// </summary>
    public class DifferentialFileParser : IDifferentialFileParser
    {
        /// <summary>
        /// Maximum number of bytes covered by a single change record.
        /// </summary>
        private const ulong PerChangeByteLimit = 16777216ul;

        /// <summary>
        /// Cursor to current parse offset in the file.
        /// </summary>
        private ulong currentOffset;

        /// <summary>
        /// End of change data region.
        /// </summary>
        private ulong endOffset;

        /// <summary>
        /// Flag for enabling debug logs
        /// </summary>
        private bool isDebugLoggingEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="DifferentialFileParser" /> class.
        /// </summary>
        /// <param name="pipelineCancellationTokenSource">Pipeline cancellation token source.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="settingsChangedEvent">Event handle to nitofy setting change events.</param>
        /// <param name="loggerInstance">Logger instance</param>
        public DifferentialFileParser(
            CancellationTokenSource pipelineCancellationTokenSource,
            CancellationToken cancellationToken,
            ManualResetEvent settingsChangedEvent,
            ILogger loggerInstance)
        {
            this.PipelineCancellationTokenSource = pipelineCancellationTokenSource;
            this.CancellationToken = cancellationToken;
            this.SettingsChangedEvent = settingsChangedEvent;
            this.LoggerInstance = loggerInstance;
            this.isDebugLoggingEnabled = false;
        }

        /// <summary>
        /// Gets Logger instance
        /// </summary>
        protected ILogger LoggerInstance { get; }

        /// <summary>
        /// Gets cancelation token source for entire pipeline.
        /// </summary>
        private CancellationTokenSource PipelineCancellationTokenSource { get; }

        /// <summary>
        /// Gets cancellation token.
        /// </summary>
        private CancellationToken CancellationToken { get; }

        /// <summary>
        /// Gets event for notifying settings change.
        /// </summary>
        private ManualResetEvent SettingsChangedEvent { get; }

        /// <summary>
        /// Parses given file.
        /// </summary>
        /// <param name="downloadedDifferentialFile">Downloaded differential file.</param>
        /// <param name="parserSettings">Parser settings.</param>
        /// <returns>Metadata about dirty blocks.</returns>
        public IReadyToApplyDifferentialFile Parse(IDownloadedDifferentialFile downloadedDifferentialFile, DifferentialFileParserSettings parserSettings)
        {
            IDifferentialFile diffFile = downloadedDifferentialFile.DifferentialFile;
            this.isDebugLoggingEnabled = parserSettings.DebugLoggingEnabled;
            this.LoggerInstance.LogInfo(CallInfo.Site(), $"Parsing '{diffFile.DifferentialFileName}'.");

            // Check for cancellation
            if (this.CancellationToken.IsCancellationRequested)
            {
                string message = $"Received cancellation request." + $"Cancelling file '{diffFile.DifferentialFileName}' parsing.";

                this.LoggerInstance.LogWarning(CallInfo.Site(), message);
                throw new OperationCanceledException(message);
            }

            // Check for change to settings.
            if (this.SettingsChangedEvent.WaitOne(0))
            {
                string message = $"Received setings changed notification." +
                                 $"Cancelling file '{diffFile.DifferentialFileName}' parsing.";

                this.LoggerInstance.LogWarning(CallInfo.Site(), message);

                // Indicate cancellation to parent so that it can cancel the pipelie.
                this.PipelineCancellationTokenSource.Cancel();

                // Throw operation cancellation exception to return to file parser thread loop.
                throw new OperationCanceledException(message);
            }

            ParsedDifferentialMetadata metadata = new ParsedDifferentialMetadata();

            // Create the file to be returned to the caller.
            IReadyToApplyDifferentialFile parsedFile =
                new ReadyToApplyDifferentialFile(downloadedDifferentialFile, metadata);

            // Initialize offset at 0 - its the logix offset at DRTL/DRTB tag in the differential file.
            this.currentOffset = 0;

            // Determine end of the file based on payload size in the file.
            // Since Differental file offset now starts at 0 the payload size is expected to tpoint
            // to end of the file.
            this.endOffset = this.currentOffset + diffFile.PayloadSize;

            // Denotes if parser has reached the change data end.
            bool isParsingchangeDataComplete = false;

            metadata.StartOffset = currentOffset;

            // Copy the source machine's os
            metadata.SourceVmOperatingSystemType = parserSettings.SourceOperatingSytem;
            
            try
            {
                // Move stream cursor(V implimentation of ifstream seek g)  to start of the file.
                downloadedDifferentialFile.Stream.Seek(0, SeekOrigin.Begin);

                using (BinaryReader reader = new BinaryReader(
                    downloadedDifferentialFile.Stream,
                    Encoding.UTF8,
                    leaveOpen: true))
                {
                    MetadataIdentifierBytes payloadStartTag;

                    // Read the payload start tag - DRTL/DRTB.
                    this.currentOffset += reader.Read(out payloadStartTag);
                    if (payloadStartTag.GetTag() != "DRTL" && payloadStartTag.GetTag() != "DRTB")
                    {
                        // Error file does not adhere to contract.
                        string errorMsg =
                            $"File  {diffFile.DifferentialFileName} is not a valid " +
                            $"differential file.\nExpecting DRTL or DRTB tag. " +
                            $"Received '{payloadStartTag}'.";

                        this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                        // No pint continuing further.
                        throw RcmAgentException.DifferentialFileParsingFailed(
                            downloadedDifferentialFile.DifferentialFile.DifferentialFileName,
                            errorMsg);
                    }

                    while (this.currentOffset < this.endOffset)
                    {
                        // Read the next meta tag prefix.
                        SvdPrefix svdPrefix;
                        this.currentOffset += reader.Read(out svdPrefix);
                        string tag = svdPrefix.Tag.GetTag();

                        this.LoggerInstance.LogDebug(this.isDebugLoggingEnabled, CallInfo.Site(), $"Processing '{tag}'.");

                        switch (tag)
                        {
                            case "SVD1":
                                this.ReadsvdHeaderV1(
                                    metadata,
                                    reader);
                                break;
                            case "SVD2":
                                this.ReadSvdHeaderV2(
                                    metadata,
                                    reader);
                                break;
                            case "TSFC":
                                this.ReadTimeStampFirstChangeV1(
                                    parserSettings,
                                    metadata,
                                    reader);
                                break;
                            case "TFV2":
                                this.ReadTimeStampFirstChangeV2(
                                    parserSettings,
                                    metadata,
                                    reader);
                                break;
                            case "USER":
                                this.ReadBookmarks(
                                    diffFile,
                                    metadata,
                                    reader,
                                    svdPrefix);
                                break;
                            case "LODC":
                                this.ReadLengthOfDataChanges(
                                    diffFile,
                                    metadata,
                                    reader);
                                break;
                            case "DATA":
                                this.ReadDataRecords(
                                    diffFile,
                                    metadata,
                                    reader,
                                    svdPrefix);
                                isParsingchangeDataComplete = true;
                                break;
                            case "DRTD":
                                this.ReadDrtd(
                                    diffFile,
                                    metadata,
                                    reader,
                                    svdPrefix);
                                break;
                            case "DDV2":
                                this.ReadDrtdV2(
                                    diffFile,
                                    metadata,
                                    reader,
                                    svdPrefix);
                                break;
                            case "DDV3":
                                this.ReadDrtdV3(
                                    diffFile,
                                    metadata,
                                    reader,
                                    svdPrefix);
                                break;
                            case "TSLC":
                                this.ReadTimeStampLastChangeV1(
                                    parserSettings,
                                    metadata,
                                    reader);
                                break;
                            case "TLV2":
                                this.ReadTimeStampLastChangeV2(
                                    parserSettings,
                                    metadata,
                                    reader);
                                break;
                            case "SKIP":
                                this.currentOffset = (ulong)reader.BaseStream.Seek(
                                    (long)svdPrefix.Count,
                                    SeekOrigin.Current);
                                break;
                            default:
                                string errorMsg = $"Forgot to add handler for '{tag}'.";
                                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                                throw new NotImplementedException(errorMsg);
                        }
                    }

                    ulong streamPos = (ulong)reader.BaseStream.Position;
                    if (streamPos != this.currentOffset)
                    {
                        string msg = $"File {diffFile.DifferentialFileName} parsing failed with internal error ." +
                            $"Expected offset value: '{this.currentOffset}'\n" +
                            $"Actual offset: '{streamPos}'.";

                        this.LoggerInstance.LogError(CallInfo.Site(), msg);

                        throw RcmAgentException.
                            DifferentialFileParsingFailed(diffFile.DifferentialFileName, msg);
                    }

                    if (!isParsingchangeDataComplete)
                    {
                        // Differetial file for resync or revokewhen source is windows

                        // Save the current offset as end of change data.
                        // Used to seek back there post parsing.
                        metadata.EndOffset = this.currentOffset;
                    }
                    else
                    {
                        // Differetial file for normal replication.

                        // Move the reader to point to end of the change data.
                        // Enables copying changes from here to target cache file.
                        reader.BaseStream.Seek((long)metadata.EndOffset, System.IO.SeekOrigin.Begin);
                    }
                }

                // Validate the timestamp and sequence number against the file name for
                // differential file naming convenviton logic
                this.ValidateMetadataAgainstFileName(diffFile, metadata, parserSettings);

                // Validate the Timestamp and sequence number of the the header
                // against the change records.
                this.ValidateChangeRecords(diffFile, metadata);
            }
            catch (RcmAgentException ex) when (ex.ErrorCode == ErrorCode.DifferentialFileInvalid)
            {
                this.PipelineCancellationTokenSource.Cancel();
                throw;
            }
            catch (Exception ex)
            {
                string errorMsg =
                    $"Internal parser error: {ex}\n" +
                    $"File name: '{downloadedDifferentialFile.DifferentialFile.DifferentialFileName}'";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                this.PipelineCancellationTokenSource.Cancel();

                // Throw as rcm customer exception ehich take dirty block metafile path
                // as input.
                // The customer side will delete the file and retries again.
                throw RcmAgentException.
                    DifferentialFileParsingFailed(diffFile.DifferentialFileName, errorMsg);
            }

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"File '{diffFile.DifferentialFileName}' metadata:\n" +
                $"{parsedFile.ParsedDifferentialMetadata}");

            return parsedFile;
        }

        /// <summary>
        /// Method to validate the timestamp and sequence number against the file name for
        /// differential file naming convenviton logic
        /// </summary>
        /// <param name="diffFile">Param to pass diff file</param>
        /// <param name="metadata">metadata parameter</param>
        /// <param name="parserSettings">Parser settings</param>
        private void ValidateMetadataAgainstFileName(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            DifferentialFileParserSettings parserSettings)
        {
            ulong fileNameTs = diffFile.EndTime;

            // Adjust the timestamp in the file nam as g
            // differential file name uses UNIX EPOCH while rest
            // of the differential uses Jan 1 1601
            // add 116444736000000000 to bring to common numbering.
            // Same adjustGent done whle populating metadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601
            if (parserSettings.SourceOperatingSytem != SvOsVal.SvWinOs)
            {
                fileNameTs += ChangeLogParserConstants.SvEpochDiff;
            }

            // Validate end timestamp
            if (fileNameTs != metadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601)
            {
                string errorMsg = $"File name '{diffFile.DifferentialFileName}' is not a valid " +
                                  $"differential file name.\n" +
                                  $"End TimeStamp in file name: '{fileNameTs}'\n" +
                                  $"End Timestamp as per file contents " +
                                  $"'{metadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            // Validate SeqNumber
            if (diffFile.EndTimeSequenceNumber != metadata.TimeStampLastChange.SequenceNumber)
            {
                string errorMsg = $"File name '{diffFile.DifferentialFileName}' is not a valid " +
                                  $"differential file name.\n" +
                                  $"End Sequence in file name: '{diffFile.EndTimeSequenceNumber}'\n" +
                                   $"End Sequence as per file contents " +
                                  $"'{metadata.TimeStampLastChange.SequenceNumber}'.";
                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }
        }

        /// <summary>
        /// Method to validate the Timestamp and sequence number of the the header
        /// against the change records.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">The parsed metadata</param>
        private void ValidateChangeRecords(IDifferentialFile diffFile, ParsedDifferentialMetadata metadata)
        {
            ulong startTs = metadata.TimeStampFirstChange.TimeInHundNanoSecondsFromJan1601;
            ulong startSeq = metadata.TimeStampFirstChange.SequenceNumber;
            ulong endTs = metadata.TimeStampLastChange.TimeInHundNanoSecondsFromJan1601;
            ulong endSeq = metadata.TimeStampLastChange.SequenceNumber;

            // Validate End timestamp is greater than start timsestamp
            if (endTs < startTs)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                                  $"differential.\nEnd Timestamp is less than Start timestmap.\n" +
                                  $"Start time: '{startTs}'\n" +
                                  $"Start Time sequence: '{startSeq}'\n" +
                                  $"End Time: '{endTs}'\n" +
                                  $"End Time sequence: '{endSeq}'\n";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            // Validate End squence ID is greater than start sequence ID
            if (endTs == startTs && endSeq < startSeq)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                                  $"differential.\nEnd sequence Id less than start sequence Id.\n" +
                                  $"Start time: '{startTs}'\n" +
                                  $"Start Time sequence: '{startSeq}'\n" +
                                  $"End Time: '{endTs}'\n" +
                                  $"End Time sequence: '{endSeq}'\n";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            // Validate: There are no change records of zero length.
            foreach (var changeRecord in metadata.ChangeRecords)
            {
                if (changeRecord.Length == 0)
                {
                    string errorMsg = $"File: '{diffFile.DifferentialFileName} is not a valid " +
                        $"differential file.\nChange record contains change of zero length !!!\n" +
                        $"Change record: {changeRecord}";

                    this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                    throw RcmAgentException.DifferentialFileParsingFailed(
                        diffFile.DifferentialFileName,
                        errorMsg);
                }
            }

            // For Sparsing v2 enabled files we further validate:
            // 1. length of each and every data run is non zero
            // 2. change timestamps are strictly monotonically increasing
            // 3. change sequence IDs are strictly monotonically increasing
            // 4. End sequence Id matches with start sequence ID of the last change.
            // 5. End timestamp matches with timestamp of the last change.
            SvdVersionInfo excludedVersionInfo = new SvdVersionInfo() { Major = 2, Minor = 0 };

            var parsedheader = metadata.Header;
            if (parsedheader.Version.ToUint() < excludedVersionInfo.ToUint())
            {
                // Monotonicity check ot needed for sparsing v1 files
                return;
            }

            // Assume monotonocity in seq ID and timestamp
            uint previousDeltaSeqNum = 0;
            uint previousDeltaTimeStamp = 0;
            uint changeNumber = 0;
            foreach (var changeRecord in metadata.ChangeRecords)
            {
                if (changeRecord.Length == 0)
                {
                    string errorMsg = $"File: '{diffFile.DifferentialFileName} is not a valid " +
                        $"differential file.\n" +
                        $"Change record No: {changeNumber} contains change of zero length !!!\n" +
                        $"Change record: {changeRecord}";

                    this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                    throw RcmAgentException.DifferentialFileParsingFailed(
                        diffFile.DifferentialFileName,
                        errorMsg);
                }

                changeNumber++;

                // The first change has no predecessor to compare against.
                if (changeNumber != 1)
                {
                    if (changeRecord.SequenceDelta < previousDeltaSeqNum)
                    {
                        string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                            $"differential.\nas it contains non monontionic sequence ID.\n" +
                            $"Start time: '{startTs}'\n" +
                            $"Start Time sequence: '{startSeq}'\n" +
                            $"End Time: '{endTs}'\n" +
                            $"End Time sequence: '{endSeq}'\n" +
                            $"Change record: '{changeNumber}'\n" +
                            $"Sequence number delta: '{changeRecord.SequenceDelta}'\n" +
                            $"Previous sequence number: '{previousDeltaSeqNum}'.";

                        this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                        throw RcmAgentException.DifferentialFileParsingFailed(
                            diffFile.DifferentialFileName,
                            errorMsg);
                    }

                    if (changeRecord.TimeDelta < previousDeltaTimeStamp)
                    {
                        string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                            $"differential.\nas it contains decreasing time delta.\n" +
                            $"Start time: '{startTs}'\n" +
                            $"Start Time sequence: '{startSeq}'\n" +
                            $"End Time: '{endTs}'\n" +
                            $"End Time sequence: '{endSeq}'\n" +
                            $"Change record: '{changeNumber}'\n" +
                            $"Time delta: '{changeRecord.TimeDelta}'\n" +
                            $"Previous time delta: '{previousDeltaTimeStamp}'.";

                        this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                        throw RcmAgentException.DifferentialFileParsingFailed(
                            diffFile.DifferentialFileName,
                            errorMsg);
                    }
                }

                // Sequence and tmaestamp are monitonically increasing.
                // Remeber the lasst one for next iteration
                previousDeltaSeqNum = changeRecord.SequenceDelta;
                previousDeltaTimeStamp = changeRecord.TimeDelta;
            }

            if (changeNumber == 0)
            {
                // We just pass on empty metadata(for exmple first differential in logn running protection)
                // and return.
                // Parser stage and applier stage handle this case.
                return;
            }

            // Validate last change record's seq ID and timestamp match
            // with trailer.
            if (startSeq + previousDeltaSeqNum != endSeq)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nEnd sequence ID is not matching with sequence ID of the " +
                    $"last change.\n" +
                    $"Start time: '{startTs}'\n" +
                    $"Start Time sequence: '{startSeq}'\n" +
                    $"End Time: '{endTs}'\n" +
                    $"End Time sequence: '{endSeq}'\n" +
                    $"Change record: '{changeNumber}'\n" +
                    $"Last change record sequence ID: '{previousDeltaSeqNum}'\n";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            if (startTs + previousDeltaTimeStamp != endTs)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nEnd timestamp is not matching with timestamp of the " +
                    $"last change.\n" +
                    $"Start time: '{startTs}'\n" +
                    $"Start Time sequence: '{startSeq}'\n" +
                    $"End Time: '{endTs}'\n" +
                    $"End Time sequence: '{endSeq}'\n" +
                    $"Change record: '{changeNumber}'\n" +
                    $"Last change record timestamp delta: '{previousDeltaTimeStamp}'\n";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }
        }

        /// <summary>
        /// Parses SVD header version 1 from stream.
        /// </summary>
        /// <param name="metadata">From header.</param>
        /// <param name="reader">Reader to read from the file.</param>
        private void ReadsvdHeaderV1(
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdHeaderV1 header;

            this.currentOffset += reader.Read(out header);

            // Convert V1 to V2, so that rest of the code uses v2.
            metadata.Header = header.ToSvdHeaderV2();

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received header: '{header}'.");
        }

        /// <summary>
        /// Parses SVD header version 2 from stream.
        /// </summary>
        /// <param name="metadata">Element to read to element entry.</param>
        /// <param name="reader">Reader to read from the file.</param>
        private void ReadSvdHeaderV2(
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdHeaderV2 header;

            this.currentOffset += reader.Read(out header);

            metadata.Header = header;

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received header: '{header}'.");
        }

        /// <summary>
        /// Parses timestamp of the first change to stream in V1 format.
        /// </summary>
        /// <param name="parserSettings">Parser settings</param>
        /// <param name="metadata">To headder entry.</param>
        /// <param name="reader">Reader to read file content.</param>
        private void ReadTimeStampFirstChangeV1(
            DifferentialFileParserSettings parserSettings,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdTimeStampV1 timeStamp;
            this.currentOffset += reader.Read(out timeStamp);

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received timestamp: '{timeStamp}'.");

            // Adjust the timestamp as dirty block file uses UNIX EPOCH while rest
            // of the services use FILETIME.
            // add 116444736000000000 to bring to common numbering
            var tsV2 = timeStamp.ToSvdTimeStampV2();

            if (parserSettings.SourceOperatingSytem != SvOsVal.SvWinOs)
            {
                tsV2.TimeInHundNanoSecondsFromJan1601 += ChangeLogParserConstants.SvEpochDiff;
            }

            metadata.TimeStampFirstChange = tsV2;
        }

        /// <summary>
        /// Parses timestamp of the first change to stream in V2 format.
        /// </summary>
        /// <param name="parserSettings">Parser settings</param>
        /// <param name="metadata">To headder entry.</param>
        /// <param name="reader">Reader to read  from the file.</param>
        private void ReadTimeStampFirstChangeV2(
            DifferentialFileParserSettings parserSettings,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdTimeStampV2 timeStamp;
            this.currentOffset += reader.Read(out timeStamp);

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received timestamp '{timeStamp}'.");

            // Adjust the timestamp as dirty block file uses UNIX EPOCH while rest
            // of the services use FILETIME.
            // add 116444736000000000 to bring to common numbering
            if (parserSettings.SourceOperatingSytem != SvOsVal.SvWinOs)
            {
                timeStamp.TimeInHundNanoSecondsFromJan1601 += ChangeLogParserConstants.SvEpochDiff;
            }
            
            // Use metadata timestamp to set dirty block timestamp.
            metadata.TimeStampFirstChange = timeStamp;
        }

        /// <summary>
        /// Parses timestamp of the last change to stream in V1 format.
        /// </summary>
        /// <param name="parserSettings">Parser settings</param>
        /// <param name="metadata">To headder entry.</param>
        /// <param name="reader">Reader to read  from the file.</param>
        private void ReadTimeStampLastChangeV1(
            DifferentialFileParserSettings parserSettings,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdTimeStampV1 timeStamp;
            this.currentOffset += reader.Read(out timeStamp);

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received timestamp '{timeStamp}'.");

            // Adjust the timestamp as dirty block file uses UNIX EPOCH while rest
            // of the services use FILETIME.
            // add 116444736000000000 to bring to common numbering
            var tsV2 = timeStamp.ToSvdTimeStampV2();

            if (parserSettings.SourceOperatingSytem != SvOsVal.SvWinOs)
            {
                tsV2.TimeInHundNanoSecondsFromJan1601 += ChangeLogParserConstants.SvEpochDiff;
            }

            metadata.TimeStampLastChange = tsV2;
        }

        /// <summary>
        /// Parses timestamp of the last change to stream in V2 format.
        /// </summary>
        /// <param name="parserSettings">Parser settings</param>
        /// <param name="metadata">To headder entry.</param>
        /// <param name="reader">Reader to read  from the file.</param>
        private void ReadTimeStampLastChangeV2(
            DifferentialFileParserSettings parserSettings,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            SvdTimeStampV2 timeStamp;
            this.currentOffset += reader.Read(out timeStamp);

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Received timestamp '{timeStamp}'.");

            // Adjust the timestamp as dirty block file uses UNIX EPOCH while rest
            // of the services use FILETIME.
            // add 116444736000000000 to bring to common numbering
            if (parserSettings.SourceOperatingSytem != SvOsVal.SvWinOs)
            {
                timeStamp.TimeInHundNanoSecondsFromJan1601 += ChangeLogParserConstants.SvEpochDiff;
            }

            metadata.TimeStampLastChange = timeStamp;
        }

        /// <summary>
        /// Reads the length of data changes in the file.
        /// </summary>
        /// <param name="metadata">Metadata object to fill data changes length.</param>
        /// <param name="diffFile">Differential file instance.</param>
        /// <param name="reader">Reader to read differential file data.</param>
        private void ReadLengthOfDataChanges(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader)
        {
            metadata.LengthOfDataChanges = reader.ReadUInt64();
            this.currentOffset += 8;

            // Store the beginning of the data changes.
            ulong startOffset = this.currentOffset;

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                $"Read Length of data changes: '{metadata.LengthOfDataChanges}'.");

            // Validate the data changes won't go beyond the file end.
            // Using the declared payload size instead of the file KB size.
            if (this.currentOffset + metadata.LengthOfDataChanges > this.endOffset)
            {
                string errorMsg =
                    $"File {diffFile.DifferentialFileName} is not a valid " +
                    $"differential file.\nEncountered Length of data changes greater than" +
                    $"end offset.\n" +
                    $"Length of data changes: '{metadata.LengthOfDataChanges}'" +
                    $"Current offset: '{this.currentOffset}'\n" +
                    $"End offset: '{this.endOffset}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            // Skip over data to read the last change timestamp
            // The point is to enable applier to start reading data change without
            // worrying about TSLC.
            this.currentOffset = (ulong)reader.BaseStream.Seek(
                (long)metadata.LengthOfDataChanges,
                SeekOrigin.Current);

            SvdPrefix svdPrefix;
            this.currentOffset += reader.Read(out svdPrefix);

            if (svdPrefix.Tag.GetTag() != "TSLC" && svdPrefix.Tag.GetTag() != "TLV2")
            {
                // Each resync differential file is expected to have last change timestamp
                // post the 'DRTD' tag. Result of data change.
                string errorMsg =
                    $"File {diffFile.DifferentialFileName} is not a valid " +
                    $"differential file.\n" +
                    $"Current offset: '{this.currentOffset}'\n" +
                    $"Error detected  After DRTD changes,expecting TSLC/TLV2 but got tag " +
                    $"{svdPrefix.Tag.GetTag()} in the file.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                    diffFile.DifferentialFileName,
                    errorMsg);
            }

            // Reposition on page start for reader
            this.currentOffset = (ulong)reader.BaseStream.Seek((long)startOffset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads metadata bookmarks.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">Metadata in context.</param>
        /// <param name="reader">Binary reader of file.</param>
        /// <param name="svdPrefix">Prefix containing length information for bookmarks.</param>
        private void ReadBookmarks(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader,
            SvdPrefix svdPrefix)
        {
            uint bytesToRead = svdPrefix.Flags;

            // Validate the bookmarks won't go beyond the file end.
            if (this.currentOffset > this.endOffset || bytesToRead > this.endOffset - this.currentOffset)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nBookmarks length exceeds end of file.\n" +
                    $"Bookmarks length: '{bytesToRead}'\n" +
                    $"Current offset: '{this.currentOffset}'\n" +
                    $"End offset: '{this.endOffset}'.";
                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                throw RcmAgentException.
                    DifferentialFileParsingFailed(diffFile.DifferentialFileName, errorMsg);
            }

            byte[] bookMarkBuffer = new byte[bytesToRead];

            uint bytesRead = (uint)reader.Read(bookMarkBuffer, 0, (int)bytesToRead);
            this.currentOffset += bytesRead;

            if (bytesRead != bytesToRead)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nInternal parser error while reading bookmarks." +
                    $"Expected bytes to read: '{bytesToRead}'\n" +
                    $"Actual offset: '{bytesRead}'.";
                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);
                throw RcmAgentException.
                    DifferentialFileParsingFailed(diffFile.DifferentialFileName, errorMsg);
            }

            var bookmarks = BookmarkTagParser.Parse(bookMarkBuffer, this.LoggerInstance);
            metadata.BookMarks.AddRange(bookmarks);
        }

        /// <summary>
        /// Reads and couples the data changes from the file.
        /// The expectation is that before calling this continuation of the 'DATA' tag,
        /// the reader cursor should be pointing to the offet of the 'DRTD' tag,
        /// and that method leaves the reader cursor at the begining of data changes.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">Metadata to update.</param>
        /// <param name="reader">Reader cursor pointing to the DRTD offset.</param>
        /// <param name="svdPrefix">Prefix tag for reading initial sync data.</param>
        private void ReadDataRecords(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader,
            SvdPrefix svdPrefix)
        {
            SvdDataInfo dataInfo;
            this.currentOffset += reader.Read(out dataInfo);

            metadata.LengthOfDataChanges = dataInfo.Length;

            // Store the existing end offset.
            metadata.EndOffset = dataInfo.EndOffset;

            ulong tempOffset = this.currentOffset;

            if (dataInfo.StartOffset + dataInfo.Length > this.endOffset)
            {
                string errorMsg =
                    $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nEncountered Length of data changes greater than " +
                    $"end offset\n" +
                    $"Data start offset: '{dataInfo.StartOffset}'\n" +
                    $"Data length: '{dataInfo.Length}'\n" +
                    $"End offset: '{this.endOffset}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                         diffFile.DifferentialFileName,
                         errorMsg);
            }

            // Validate: End Offset of the data must be within the file end.
            // This is to allow the metadata to point to footer 'SKIP' region.
            if (dataInfo.EndOffset > this.endOffset)
            {
                string errorMsg =
                    $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\nEncountered data end offset value greater than " +
                    $"end of file\n" +
                    $"Data end offset: '{dataInfo.EndOffset}'\n" +
                    $"File end offset: '{this.endOffset}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                         diffFile.DifferentialFileName,
                         errorMsg);
            }

            // Move origin to the begining of actual changed data - from the start of the
            // 'DRTD' tag.
            this.currentOffset = (ulong)reader.BaseStream.Seek((long)dataInfo.StartOffset, SeekOrigin.Begin);
            SvdPrefix prefix;
            this.currentOffset += reader.Read(out prefix);

            // Client always sends V3 format during normal replication
            if (prefix.Tag.GetTag() != "DDV3")
            {
                // Each resync differential file is expected to start with 'DRTD' tag.
                // Throw as this is contract violation at upload.
                string errorMsg =
                    $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\n" +
                    $"Error detected at offset: '{dataInfo.StartOffset}'\n" +
                    $"Expecting 'DDV3' but got tag '{prefix.Tag.GetTag()}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                         diffFile.DifferentialFileName,
                         errorMsg);
            }

            this.LoggerInstance.LogDebug(
                this.isDebugLoggingEnabled, CallInfo.Site(),
                "Processing tag 'DDV3'.");
            this.ReadDrtdV3(diffFile, metadata, reader, prefix);

            // Reposition on page start for reader
            this.currentOffset = (ulong)reader.BaseStream.Seek((long)tempOffset, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads and couples the data changes from the file.
        /// The expectation is that before calling this, the reader cursor should point to
        /// the begining of sync data - e.g. DRTL/DRTB/DRTD.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">Metadata to update.</param>
        /// <param name="reader">Reader cursor.</param>
        /// <param name="svdPrefix">Prefix tag for reading initial sync data.</param>
        private void ReadDrtd(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader,
            SvdPrefix svdPrefix)
        {
            for (int i = 0; i < svdPrefix.Count; i++)
            {
                this.LoggerInstance.LogDebug(
                    this.isDebugLoggingEnabled, CallInfo.Site(),
                    $"Processing dirty block record '{i}'.");

                SvdDirtyBlock dirtyBlock;

                this.currentOffset += reader.Read(out dirtyBlock);

                dirtyBlock.ToSvdDirtyBlockV2();

                if (dirtyBlock.Length > uint.MaxValue)
                {
                    string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                        $"differential.\n" +
                        $"Error detected at offset: '{this.currentOffset}'\n" +
                        $"Dirty block length '{dirtyBlock.Length}' " +
                        $"exceeds '{uint.MaxValue}'.\n";

                    this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                    // No pint continuing further.
                    throw RcmAgentException.DifferentialFileParsingFailed(
                             diffFile.DifferentialFileName,
                             errorMsg);
                }

                if (this.currentOffset + dirtyBlock.Length > this.endOffset)
                {
                    string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                        $"differential.\n" +
                        $"Error detected at offset: '{this.currentOffset}'\n" +
                        $"Dirty block length '{dirtyBlock.Length}' " +
                        $"exceeds end of file '{this.endOffset}'.\n";

                    this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                    // No pint continuing further.
                    throw RcmAgentException.DifferentialFileParsingFailed(
                             diffFile.DifferentialFileName,
                             errorMsg);
                }

                if (dirtyBlock.Length <= PerChangeByteLimit)
                {
                    var changeRecord = new ChangeRecord(
                           (uint)(dirtyBlock.Length),
                           dirtyBlock.VolumeOffset,
                           this.currentOffset);

                    this.LoggerInstance.LogDebug(
                        this.isDebugLoggingEnabled, CallInfo.Site(),
                        $"Change record: '{changeRecord}'.");

                    metadata.ChangeRecords.Add(changeRecord);
                }
                else
                {
                    ulong changeOffsetInDirtyBlock = 0;
                    ulong balanceLength = dirtyBlock.Length;
                    while (balanceLength > 0)
                    {
                        var changeRecord = new ChangeRecord(
                            (uint)(Math.Min(balanceLength, PerChangeByteLimit)),
                            dirtyBlock.VolumeOffset + changeOffsetInDirtyBlock,
                            this.currentOffset + changeOffsetInDirtyBlock);

                        changeOffsetInDirtyBlock += (ulong)changeRecord.Length;
                        balanceLength -= (ulong)changeRecord.Length;

                        this.LoggerInstance.LogDebug(
                            this.isDebugLoggingEnabled, CallInfo.Site(),
                            $"Change record: '{changeRecord}'.");

                        metadata.ChangeRecords.Add(changeRecord);
                    }
                }

                // Position cursor ot the begining od next change.
                this.currentOffset = (ulong)reader.BaseStream.Seek(
                    (long)(dirtyBlock.Length),
                    SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Reads and couples the data changes from the file.
        /// The expectation is that before calling this, the reader cursor should point to
        /// the begining of sync data - e.g. DRTL/DRTB/DRTD.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">Metadata to update.</param>
        /// <param name="reader">Reader cursor.</param>
        /// <param name="svdPrefix">Prefix tag for reading initial sync data.</param>
        private void ReadDrtdV2(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader,
            SvdPrefix svdPrefix)
        {
            for (int i = 0; i < svdPrefix.Count; i++)
            {
                this.LoggerInstance.LogDebug(
                    this.isDebugLoggingEnabled, CallInfo.Site(),
                    $"Processing dirty block record '{i}'.");

                SvdDirtyBlockV2 dirtyBlockV2;

                this.currentOffset += reader.Read(out dirtyBlockV2);

                if (this.currentOffset + dirtyBlockV2.Length > this.endOffset)
                {
                    string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                        $"differential.\n" +
                        $"Error detected at offset: '{this.currentOffset}'\n" +
                        $"Dirty block length '{dirtyBlockV2.Length}' " +
                        $"exceeds end of file '{this.endOffset}'.\n";

                    this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                    // No pint continuing further.
                    throw RcmAgentException.DifferentialFileParsingFailed(
                             diffFile.DifferentialFileName,
                             errorMsg);
                }

                if (dirtyBlockV2.Length <= PerChangeByteLimit)
                {
                    var changeRecord = new ChangeRecord(
                           dirtyBlockV2.Length,
                           dirtyBlockV2.VolumeOffset,
                           this.currentOffset,
                           dirtyBlockV2.SequenceNumberDelta,
                           dirtyBlockV2.TimeDelta);

                    this.LoggerInstance.LogDebug(
                        this.isDebugLoggingEnabled, CallInfo.Site(),
                        $"Change record: '{changeRecord}'.");

                    metadata.ChangeRecords.Add(changeRecord);
                }
                else
                {
                    ulong changeOffsetInDirtyBlock = 0;
                    ulong balanceLength = dirtyBlockV2.Length;
                    while (balanceLength > 0)
                    {
                        var changeRecord = new ChangeRecord(
                            (uint)(Math.Min(balanceLength, PerChangeByteLimit)),
                            dirtyBlockV2.VolumeOffset + changeOffsetInDirtyBlock,
                            this.currentOffset + changeOffsetInDirtyBlock,
                            dirtyBlockV2.SequenceNumberDelta,
                            dirtyBlockV2.TimeDelta);

                        changeOffsetInDirtyBlock += (ulong)changeRecord.Length;
                        balanceLength -= (ulong)changeRecord.Length;

                        this.LoggerInstance.LogDebug(
                            this.isDebugLoggingEnabled, CallInfo.Site(),
                            $"Change record: '{changeRecord}'.");

                        metadata.ChangeRecords.Add(changeRecord);
                    }
                }

                // Position cursor ot the begining od next change.
                this.currentOffset = (ulong)reader.BaseStream.Seek(
                    (long)(dirtyBlockV2.Length),
                    SeekOrigin.Current);
            }
        }

        /// <summary>
        /// Reads and couples the data changes from the file.
        /// The expectation is that before calling this, the reader cursor should point to
        /// the begining of sync data - e.g. DRTL/DRTB/DRTD.
        /// </summary>
        /// <param name="diffFile">Differential file in context.</param>
        /// <param name="metadata">Metadata to update.</param>
        /// <param name="reader">Reader cursor.</param>
        /// <param name="svdPrefix">Prefix tag for reading initial sync data.</param>
        private void ReadDrtdV3(
            IDifferentialFile diffFile,
            ParsedDifferentialMetadata metadata,
            BinaryReader reader,
            SvdPrefix svdPrefix)
        {
            ulong offsetOfTotalDrtdBlockInSparseFile = 0;
            ulong dataStartOffsetInDiffFile = 0;
            ulong totalDataLengthInFile = 0;
            offsetOfTotalDrtdBlockInSparseFile = this.currentOffset;

            offsetOfTotalDrtdBlockInSparseFile +=
                (ulong)(svdPrefix.Count * Marshal.SizeOf(typeof(SvdDirtyBlockV2)));

            dataStartOffsetInDiffFile = offsetOfTotalDrtdBlockInSparseFile;

            for (int i = 0; i < svdPrefix.Count; i++)
            {
                this.LoggerInstance.LogDebug(
                    this.isDebugLoggingEnabled, CallInfo.Site(),
                    $"Processing dirty block record '{i}'.");

                SvdDirtyBlockV2 dirtyBlockV2;

                this.currentOffset += reader.Read(out dirtyBlockV2);

                if (dirtyBlockV2.Length <= PerChangeByteLimit)
                {
                    // Change block is of size 16MB or lees, So 1 change per block
                    var changeRecord = new ChangeRecord(
                           dirtyBlockV2.Length,
                           dirtyBlockV2.VolumeOffset,
                           dataStartOffsetInDiffFile,
                           dirtyBlockV2.SequenceNumberDelta,
                           dirtyBlockV2.TimeDelta);

                    this.LoggerInstance.LogDebug(
                        this.isDebugLoggingEnabled, CallInfo.Site(),
                        $"Change record: '{changeRecord}'.");

                    metadata.ChangeRecords.Add(changeRecord);
                }
                else
                {
                    // We now need split the chage block into 16MB or less change
                    // record blocks.
                    // EX: 40MB block is divided into 3 chage blocks
                    //      of 16MB, 16MB & 8MB
                    ulong changeOffsetInDirtyBlock = 0;
                    ulong balanceLength = dirtyBlockV2.Length;
                    while (balanceLength > 0)
                    {
                        var changeRecord = new ChangeRecord(
                            (uint)(Math.Min(balanceLength, PerChangeByteLimit)),
                            dirtyBlockV2.VolumeOffset + changeOffsetInDirtyBlock,
                            dataStartOffsetInDiffFile + changeOffsetInDirtyBlock,
                            dirtyBlockV2.SequenceNumberDelta,
                            dirtyBlockV2.TimeDelta);


                        changeOffsetInDirtyBlock += (ulong)changeRecord.Length;
                        balanceLength -= (ulong)changeRecord.Length;

                        this.LoggerInstance.LogDebug(
                            this.isDebugLoggingEnabled, CallInfo.Site(),
                            $"Change record: '{changeRecord}'.");

                        metadata.ChangeRecords.Add(changeRecord);
                    }
                }

                // data End offset for next chagne block. Note: In V3, Sparse file offset
                // and diff file offset are tracked independntely.
                dataStartOffsetInDiffFile += dirtyBlockV2.Length;
                totalDataLengthInFile += dirtyBlockV2.Length;
            }

            if (offsetOfTotalDrtdBlockInSparseFile + totalDataLengthInFile > this.endOffset)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\n" +
                    $"Error detected at offset: '{offsetOfTotalDrtdBlockInSparseFile}'\n" +
                    $"Dirty block lengths '{totalDataLengthInFile}' " +
                    $"exceeds end of file '{this.endOffset}'.\n";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.DifferentialFileParsingFailed(
                         diffFile.DifferentialFileName,
                         errorMsg);
            }

            // Seek back to offset of DDV3 or DRTD to make reader work for next
            // resync and drtd combo.
            ulong readerPos = (ulong)reader.BaseStream.Position;
            if (readerPos != offsetOfTotalDrtdBlockInSparseFile)
            {
                string errorMsg = $"File '{diffFile.DifferentialFileName}' is not a valid " +
                    $"differential.\n" +
                    $"Internal parser error." +
                    $"Expected offset: '{offsetOfTotalDrtdBlockInSparseFile}'\n" +
                    $"Actual offset: '{readerPos}'.";

                this.LoggerInstance.LogError(CallInfo.Site(), errorMsg);

                // No pint continuing further.
                throw RcmAgentException.
                    DifferentialFileParsingFailed(diffFile.DifferentialFileName, errorMsg);
            }

            this.currentOffset = (ulong)reader.BaseStream.Seek((long)totalDataLengthInFile, SeekOrigin.Current);
        }
    }
}
