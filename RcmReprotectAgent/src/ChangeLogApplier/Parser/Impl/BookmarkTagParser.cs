/*
 * Turns a raw bookmark buffer into SvdBookmark objects by driving a BookmarkStreamEngine through a
 * loop that reads a record header, then that record's data, then the next header. Some records set
 * context instead of producing bookmarks: a system-level header flags every later bookmark, a
 * lifetime record sets the lifetime passed to later bookmarks, and a VSS writer record also
 * becomes the "previous" text carried forward. Other text records become bookmarks with trimmed
 * ASCII text and an application name chosen by tag type. Parsing stops at the end of the buffer or
 * at the first malformed record.
 */
using RcmReprotectAgent.ChangeLogApplier.Parser.Contract;

namespace RcmReprotectAgent.ChangeLogApplier.Parser.Impl
{
    using System.Collections.Generic;
    using System.Text;
    using global::LoggerInterface;

    public static class BookmarkTagParser
    {
        /// <summary>
        /// Parse the stream engine and extract the bookmarks
        /// </summary>
        /// <param name="userTagBuffer">Tag Buffer</param>
        /// <param name="logger">Instance of type ILogger</param>
        /// <returns>List of SvdBookmarks</returns>
        public static List<SvdBookmark> Parse(byte[] userTagBuffer, ILogger logger)
        {
            List<SvdBookmark> bookmarksList = new List<SvdBookmark>();

            // Both arguments must be non-null: the engine reads the buffer's Length, and both the
            // engine and this method call the logger without null checks.
            BookmarkStreamEngine bookmarkEngine = new BookmarkStreamEngine(userTagBuffer, logger);

            // These locals carry state across iterations. tagType and recordLength from a header
            // are used by the next data step. isSystemLevelTag, tagLifeTime and
            // formattedTagDataPrevious keep their values for every bookmark built afterwards and
            // are never reset within a call.
            bool keepParsing = true;
            ulong recordLength = 0;
            bool isSystemLevelTag = false;
            ushort tagType = 0;
            string appName = string.Empty;
            string formattedTagDataPrevious = string.Empty;
            ulong tagLifeTime = 0;
            // The engine starts Uninitialized, and its header read asserts WaitingForHeader, so
            // the state has to be set before the first GetRecordHeader.
            bookmarkEngine.SetStreamState(TagStreamState.WaitingForHeader);
            while (keepParsing)
            {
                if (bookmarkEngine.GetStreamState() == TagStreamState.WaitingForHeader)
                {
                    // GetRecordHeader returns false both at a clean end of buffer and on a
                    // truncated or undersized header. Either way the loop ends and the list
                    // gathered so far is returned, with the cause only in the log. On success,
                    // recordLength already has the header size subtracted.
                    keepParsing = bookmarkEngine.GetRecordHeader(out tagType, out recordLength);
                    if (keepParsing)
                    {
                        // A system-level record acts only as a flag: no data step follows, the
                        // state stays WaitingForHeader, and the flag stays set for all later
                        // bookmarks in this buffer.
                        if (tagType == (ushort)StreamRecordTags.StreamRecTypeSystemLevel)
                        {
                            // Set isSystemLevelTag to true and skip to next TagStreamState.
                            isSystemLevelTag = true;
                            bookmarkEngine.SetStreamState(TagStreamState.WaitingForHeader);
                        }
                        else
                        {
                            // Move to next TagStreamState
                            bookmarkEngine.SetStreamState(TagStreamState.WaitingForData);
                        }
                    }
                }
                else
                {
                    // A record whose total length equals its header size yields recordLength 0;
                    // for example, a 4-byte record with a 4-byte header. Such a record then lands
                    // in one of the error-logging branches below.
                    logger.DebugAssert(CallInfo.Site(),
                        recordLength != 0,
                        "Unexpected recordLength");
                    byte[] tagData;
                    keepParsing = bookmarkEngine.GetRecordData(out tagData, recordLength);
                    // The state goes back to WaitingForHeader before the result is checked. After
                    // a successful read the next iteration reads a new header; after a failed one
                    // keepParsing is already false and the loop exits.
                    bookmarkEngine.SetStreamState(TagStreamState.WaitingForHeader);
                    if (keepParsing)
                    {
                        // A VSS writer record becomes both a bookmark and the new previous text.
                        // Because formattedTagDataPrevious is updated first, this bookmark's own
                        // previous value equals its text.
                        if (tagType == (ushort)StreamRecordTags.StreamRecTypeDynamicallyDiscoveredNewVssWriter &&
                            recordLength > 1)
                        {
                            // Encoding.ASCII turns every byte above 127 into '?'; trimming then
                            // cuts at the first NUL and removes trailing whitespace.
                            string formattedTagData = GetTrimmedTagData(Encoding.ASCII.GetString(tagData));
                            formattedTagDataPrevious = formattedTagData;
                            appName = GetAppName(tagType, logger);
                            SvdBookmark bookMark = new SvdBookmark(tagType, formattedTagData, appName, formattedTagDataPrevious, isSystemLevelTag, tagLifeTime);
                            bookmarksList.Add(bookMark);
                            logger.LogInfo(CallInfo.Site(), string.Format("Bookmark: '{0}'", bookMark));
                        }
                        else if (tagType == (ushort)StreamRecordTags.StreamRecTypeLifetime)
                        {
                            // Lifetime data needs at least 8 bytes. BitConverter reads the first 8
                            // in the machine's byte order and ignores the rest. The value applies
                            // only to bookmarks created after this record, not to those already in
                            // the list.
                            if (tagData.Length >= sizeof(ulong))
                            {
                                tagLifeTime = System.BitConverter.ToUInt64(tagData, 0);
                                logger.LogInfo(CallInfo.Site(), string.Format("UserTagParsing. LIFETIME = '{0}", tagLifeTime));
                            }
                            else
                            {
                                logger.LogError(CallInfo.Site(),
                                    "UserTagParsing. LIFETIME data is too short." +
                                    string.Format("Length = {0}.", tagData.Length));
                            }
                        }
                        else if (recordLength > 1)
                        {
                            // Any other tag type with more than one data byte becomes a bookmark
                            // carrying the current previous text, system-level flag and lifetime.
                            string formattedTagData = GetTrimmedTagData(Encoding.ASCII.GetString(tagData));
                            appName = GetAppName(tagType, logger);
                            SvdBookmark bookMark = new SvdBookmark(tagType, formattedTagData, appName, formattedTagDataPrevious, isSystemLevelTag, tagLifeTime);
                            bookmarksList.Add(bookMark);
                            logger.LogInfo(CallInfo.Site(), string.Format("Bookmark: '{0}'", bookMark));
                        }
                        else
                        {
                            // Reached for records with 0 or 1 data bytes, including a VSS writer
                            // record of that size. The record is skipped and parsing continues
                            // with the next header.
                            logger.LogError(CallInfo.Site(),
                                "UserTagParsing. TagData received is null." +
                                string.Format("TagType = {0}.", tagType));
                        }
                    }
                }
            }

            return bookmarksList;
        }

        /// <summary>
        /// Get the tag data trimming out irrelevant data
        /// </summary>
        /// <param name="tagData"> Tag Data</param>
        /// <returns>Formatted string</returns>
        private static string GetTrimmedTagData(string tagData)
        {
            // The cut applies only when a NUL appears after position 0, so "abc\0\0" becomes
            // "abc". A string that starts with NUL is kept whole, and TrimEnd leaves NUL
            // characters in place because they are not whitespace.
            int index = tagData.IndexOf('\0');
            string realTagData;
            if (index > 0)
            {
                realTagData = tagData.Substring(0, index);
            }
            else
            {
                realTagData = tagData;
            }
            return realTagData.TrimEnd();
        }

        /// <summary>
        /// Gets application name based on tag type
        /// </summary>
        /// <param name="tagType">Tag Type</param>
        /// <param name="logger">Instance of type ILogger</param>
        /// <returns>Application Name</returns>
        private static string GetAppName(ushort tagType, ILogger logger)
        {
            string appName = string.Empty;
            StreamRecordTags streamTag;
            // When the numeric value fits the enum's underlying type, Enum.TryParse accepts it
            // even if no named member has that value, so an undefined tag type reaches the default
            // branch instead of leaving appName empty.
            if (System.Enum.TryParse(tagType.ToString(), out streamTag))
            {
                switch (streamTag)
                {
                    // Each named tag maps to a fixed display name. A tag type added to
                    // StreamRecordTags without a case here makes Parse throw for records of that
                    // type.
                    case StreamRecordTags.StreamRecTypeOracleTag:
                        appName = "ORACLE";
                        break;

                    case StreamRecordTags.StreamRecTypeSystemFilesTag:
                        appName = "SystemFiles";
                        break;

                    case StreamRecordTags.StreamRecTypeRegistryTag:
                        appName = "Registry";
                        break;

                    case StreamRecordTags.StreamRecTypeSqlTag:
                        appName = "SQL";
                        break;

                    case StreamRecordTags.StreamRecTypeEventLogTag:
                        appName = "EventLog";
                        break;

                    case StreamRecordTags.StreamRecTypeWmiDataTag:
                        appName = "WMI";
                        break;

                    case StreamRecordTags.StreamRecTypeComRegdbTag:
                        appName = "COM+REGDB";
                        break;

                    case StreamRecordTags.StreamRecTypeFsTag:
                        appName = "FS";
                        break;

                    case StreamRecordTags.StreamRecTypeUserdefinedEvent:
                        appName = "USERDEFINED";
                        break;

                    case StreamRecordTags.StreamRecTypeExchangeTag:
                        appName = "Exchange";
                        break;

                    case StreamRecordTags.StreamRecTypeIismetabaseTag:
                        appName = "IISMETABASE";
                        break;

                    case StreamRecordTags.StreamRecTypeCaTag:
                        appName = "CA";
                        break;

                    case StreamRecordTags.StreamRecTypeAdTag:
                        appName = "AD";
                        break;

                    case StreamRecordTags.StreamRecTypeDhcpTag:
                        appName = "DHCP";
                        break;

                    case StreamRecordTags.StreamRecTypeBitsTag:
                        appName = "BITS";
                        break;

                    case StreamRecordTags.StreamRecTypeWinsTag:
                        appName = "WINS";
                        break;

                    case StreamRecordTags.StreamRecTypeRsmTag:
                        appName = "RSM";
                        break;

                    case StreamRecordTags.StreamRecTypeTslTag:
                        appName = "TSL";
                        break;

                    case StreamRecordTags.StreamRecTypeFrsTag:
                        appName = "FRS";
                        break;

                    case StreamRecordTags.StreamRecTypeBsTag:
                        appName = "BootableState";
                        break;

                    case StreamRecordTags.StreamRecTypeSsTag:
                        appName = "ServiceState";
                        break;

                    case StreamRecordTags.StreamRecTypeClusterTag:
                        appName = "ClusterService";
                        break;

                    case StreamRecordTags.StreamRecTypeSql2005Tag:
                        appName = "Sql2005";
                        break;

                    case StreamRecordTags.StreamRecTypeExchangeIsTag:
                        appName = "ExchangeIS";
                        break;

                    case StreamRecordTags.StreamRecTypeExchangeReplTag:
                        appName = "ExchangeRepl";
                        break;

                    case StreamRecordTags.StreamRecTypeSql2008Tag:
                        appName = "SQL2008";
                        break;

                    case StreamRecordTags.StreamRecTypeSql2012Tag:
                        appName = "SQL2012";
                        break;

                    case StreamRecordTags.StreamRecTypeSharePointTag:
                        appName = "SharePoint";
                        break;

                    case StreamRecordTags.StreamRecTypeOSerchTag:
                        appName = "OSearch";
                        break;

                    case StreamRecordTags.StreamRecTypeSpSearchTag:
                        appName = "SPSearch";
                        break;

                    case StreamRecordTags.StreamRecTypeRevocationTag:
                        appName = "RevocationTag";
                        break;

                    case StreamRecordTags.StreamRecTypeHyperVTag:
                        appName = "HyperV";
                        break;

                    case StreamRecordTags.StreamRecTypeAsrTag:
                        appName = "ASR";
                        break;

                    case StreamRecordTags.StreamRecTypeScOptimizationTag:
                        appName = "ShadowCopyOptimization";
                        break;

                    case StreamRecordTags.StreamRecTypeMsSearchTag:
                        appName = "MSSearch";
                        break;

                    case StreamRecordTags.StreamRecTypeTagGuidTag:
                        appName = "BrimeDorTagGuidDummyWriter";
                        break;

                    case StreamRecordTags.StreamRecTypeTaskSchedulerTag:
                        appName = "TaskScheduler";
                        break;

                    case StreamRecordTags.StreamRecTypeVssMetaDataStoreTag:
                        appName = "VSSMetaDataStore";
                        break;

                    case StreamRecordTags.StreamRecTypePerformanceCounterTag:
                        appName = "PerformanceCounter";
                        break;

                    case StreamRecordTags.StreamRecTypeIisConfigTag:
                        appName = "IISConfig";
                        break;

                    case StreamRecordTags.StreamRecTypeFsrmTag:
                        appName = "FSRM";
                        break;

                    case StreamRecordTags.StreamRecTypeAdamTag:
                        appName = "ADAM";
                        break;

                    case StreamRecordTags.StreamRecTypeClusterDbTag:
                        appName = "ClusterDB";
                        break;

                    case StreamRecordTags.StreamRecTypeNpsTag:
                        appName = "NPS";
                        break;

                    case StreamRecordTags.StreamRecTypeTsgTag:
                        appName = "TSG";
                        break;

                    case StreamRecordTags.StreamRecTypeDfsrTag:
                        appName = "DFSR";
                        break;

                    case StreamRecordTags.StreamRecTypeVmWareSrvTag:
                        appName = "VMWARE";
                        break;

                    case StreamRecordTags.StreamRecTypeLifetime:
                        appName = "TagLifeTime";
                        break;

                    case StreamRecordTags.StreamRecTypeSystemLevel:
                        appName = "SystemLevel";
                        break;

                    case StreamRecordTags.StreamRecTypeDynamicallyDiscoveredNewVssWriter:
                        appName = "APPVSSWRITER";
                        break;

                    case StreamRecordTags.StreamRecTypeCrashTag:
                        appName = "CRASH";
                        break;

                    case StreamRecordTags.StreamRecTypeBaselineTag:
                        appName = "BASELINE";
                        break;

                    case StreamRecordTags.StreamRecTypeHydration:
                        appName = "HYDRATION";
                        break;
                    default:
                        string msg = string.Format("Forgot to add handler for '{0}'.", tagType);
                        logger.LogError(CallInfo.Site(), msg);
                        // Parse does not catch this exception, so a single unmapped tag type ends
                        // the whole parse and the bookmarks already collected are lost.
                        throw new System.NotImplementedException(msg);
                }
            }
            // appName is empty only when TryParse rejected the value.
            return appName;
        }
    }
}
