using System;







namespace RcmReprotectAgent.ChangeLogApplier.Parser.Contract

{
    /// <summary>

    /// Tag stream state.

    /// </summary>

    public enum TagStreamState

    {

        /// <summary>

        /// Uninitialized.

        /// </summary>

        Uninitialized,



        /// <summary>

        /// Waiting for header.

        /// </summary>

        WaitingForHeader,



        /// <summary>

        /// Waiting for data.

        /// </summary>

        WaitingForData,

        /// <summary>
        /// No more data.
        /// </summary>
        NoMoreData,

    }



    /// <summary>

    /// Stream record tags.

    /// </summary>

    public enum StreamRecordTags : ushort

    {

        /// <summary>

        /// Stream recods tag.

        /// </summary>

        StreamRecTypeOracleTag = 0x0100,

        /// <summary>

        /// StreamRecTypeSystemFilesTag.

        /// </summary>

        StreamRecTypeSystemFilesTag = 0x0101,

        /// <summary>

        /// StreamRecTypeRegistryTag.

        /// </summary>

        StreamRecTypeRegistryTag = 0x0102,

        /// <summary>

        /// StreamRecTypeSqlTag.

        /// </summary>

        StreamRecTypeSqlTag = 0x0103,

        /// <summary>

        /// StreamRecTypeEventLogTag.

        /// </summary>

        StreamRecTypeEventLogTag = 0x0104,

        /// <summary>

        /// StreamRecTypeWmiDataTag.

        /// </summary>

        StreamRecTypeWmiDataTag = 0x0105,

        /// <summary>

        /// StreamRecTypeComRegdbTag.

        /// </summary>

        StreamRecTypeComRegdbTag = 0x0106,

        /// <summary>

        /// StreamRecTypeFsTag.

        /// </summary>

        StreamRecTypeFsTag = 0x0107,

        /// <summary>

        /// StreamRecTypeUserdefinedEvent.

        /// </summary>

        StreamRecTypeUserdefinedEvent = 0x0108,

        /// <summary>

        /// StreamRecTypeExchangeTag.

        /// </summary>

        StreamRecTypeExchangeTag = 0x0109,

        /// <summary>

        /// StreamRecTypeIismetabaseTag.

        /// </summary>

        StreamRecTypeIismetabaseTag = 0x010A,

        /// <summary>

        /// StreamRecTypeCaTag.

        /// </summary>

        StreamRecTypeCaTag = 0x010B,

        /// <summary>

        /// StreamRecTypeAdTag.

        /// </summary>

        StreamRecTypeAdTag = 0x010C,

        /// <summary>

        /// StreamRecTypeDhcpTag.

        /// </summary>

        StreamRecTypeDhcpTag = 0x010D,

        /// <summary>

        /// StreamRecTypeBitsTag

        /// </summary>

        StreamRecTypeBitsTag = 0x010E,

        /// <summary>

        /// StreamRecTypeWinsTag

        /// </summary>

        StreamRecTypeWinsTag = 0x010F,

        /// <summary>

        /// StreamRecTypeRsmTag

        /// </summary>

        StreamRecTypeRsmTag = 0x0110,

        /// <summary>

        /// StreamRecTypeTslTag

        /// </summary>

        StreamRecTypeTslTag = 0x0111,

        /// <summary>

        /// StreamRecTypeFrsTag

        /// </summary>

        StreamRecTypeFrsTag = 0x0112,

        /// <summary>

        /// StreamRecTypeBsTag

        /// </summary>

        StreamRecTypeBsTag = 0x0113,

        /// <summary>

        /// StreamRecTypeSsTag

        /// </summary>

        StreamRecTypeSsTag = 0x0114,

        /// <summary>

        /// StreamRecTypeClusterTag

        /// </summary>

        StreamRecTypeClusterTag = 0x0115,

        /// <summary>

        /// StreamRecTypeSql2005Tag

        /// </summary>

        StreamRecTypeSql2005Tag = 0x0116,

        /// <summary>

        /// StreamRecTypeExchangeIsTag

        /// </summary>

        StreamRecTypeExchangeIsTag = 0x0117,

        /// <summary>

        /// StreamRecTypeExchangeReplTag

        /// </summary>

        StreamRecTypeExchangeReplTag = 0x0118,

        /// <summary>

        /// StreamRecTypeSql2008Tag

        /// </summary>

        StreamRecTypeSql2008Tag = 0x0119,

        /// <summary>

        /// StreamRecTypeSharePointTag

        /// </summary>

        StreamRecTypeSharePointTag = 0x011A,

        /// <summary>

        /// StreamRecTypeOSerchTag

        /// </summary>

        StreamRecTypeOSerchTag = 0x011B,

        /// <summary>

        /// StreamRecTypeSpSearchTag

        /// </summary>

        StreamRecTypeSpSearchTag = 0x011C,

        /// <summary>

        /// StreamRecTypeHyperVTag

        /// </summary>

        StreamRecTypeHyperVTag = 0x011D,

        /// <summary>

        /// StreamRecTypeAsrTag

        /// </summary>

        StreamRecTypeAsrTag = 0x011E,

        /// <summary>

        /// StreamRecTypeScOptimizationTag

        /// </summary>

        StreamRecTypeScOptimizationTag = 0x011F,

        /// <summary>

        /// StreamRecTypeMsSearchTag

        /// </summary>

        StreamRecTypeMsSearchTag = 0x0120,

        /// <summary>

        /// StreamRecTypeTaskSchedulerTag

        /// </summary>

        StreamRecTypeTaskSchedulerTag = 0x0121,

        /// <summary>

        /// StreamRecTypeVssMetaDataStoreTag

        /// </summary>

        StreamRecTypeVssMetaDataStoreTag = 0x0122,

        /// <summary>

        /// StreamRecTypePerformanceCounterTag

        /// </summary>

        StreamRecTypePerformanceCounterTag = 0x0123,

        /// <summary>

        /// StreamRecTypeIisConfigTag

        /// </summary>

        StreamRecTypeIisConfigTag = 0x0124,

        /// <summary>

        /// StreamRecTypeFsrmTag

        /// </summary>

        StreamRecTypeFsrmTag = 0x0125,

        /// <summary>

        /// StreamRecTypeAdamTag

        /// </summary>

        StreamRecTypeAdamTag = 0x0126,

        /// <summary>

        /// StreamRecTypeClusterDbTag

        /// </summary>

        StreamRecTypeClusterDbTag = 0x0127,

        /// <summary>

        /// StreamRecTypeNpsTag

        /// </summary>

        StreamRecTypeNpsTag = 0x0128,

        /// <summary>

        /// StreamRecTypeTsgTag

        /// </summary>

        StreamRecTypeTsgTag = 0x0129,

        /// <summary>

        /// StreamRecTypeDfsrTag

        /// </summary>

        StreamRecTypeDfsrTag = 0x012A,

        /// <summary>
        /// Tags 0x0100 through 0x012F run one apart with no gaps. Each member has an explicit
        /// value, so reordering lines keeps the numbers, but renumbering changes what a stored
        /// ushort maps to.
        /// </summary>
        StreamRecTypeVmWareSrvTag = 0x012B,

        /// <summary>
        /// C# allows two members with the same value without error. A member inserted into this run
        /// therefore needs a value that no other member uses, or the two will silently alias.
        /// </summary>
        StreamRecTypeSql2012Tag = 0x012C,

        /// <summary>
        /// If two members share a value, Enum.ToString returns only one of their names. Names read
        /// back from a value would then be unreliable.
        /// </summary>
        StreamRecTypeCrashTag = 0x012D,

        /// <summary>
        /// The value must stay within ushort, at most 0xFFFF, because of the enum's underlying
        /// type.
        /// </summary>
        StreamRecTypeHydration = 0x012E,

        /// <summary>
        /// This is the last member of the consecutive run. The next free value is 0x0130, and the
        /// run can grow to 0x01FE before reaching StreamRecTypeRevocationTag at 0x01FF. That leaves
        /// 0x01FE - 0x012F = 0xCF, or 207, more tags. The special tags below all end in 0xFF and
        /// differ only in the high byte.
        /// </summary>
        StreamRecTypeBaselineTag = 0x012F,



        /// <summary>

        /// Revocation event tag.

        /// </summary>

        StreamRecTypeRevocationTag = 0x01FF,



        /// <summary>

        /// Tag Guid tag.

        /// </summary>

        StreamRecTypeTagGuidTag = 0x02FF,



        /// <summary>

        /// Lifetime events.

        /// </summary>

        StreamRecTypeLifetime = 0x03FF,



        /// <summary>

        /// System level event (after tailpatch).

        /// </summary>

        StreamRecTypeSystemLevel = 0x04FF,



        /// <summary>

        /// Dynamically discovered new vss writer event.

        /// </summary>

        StreamRecTypeDynamicallyDiscoveredNewVssWriter = 0x05FF

    };



    /// <summary>

    /// SV OS Types.

    /// </summary>

    public enum SvOsVal

    {

        /// <summary>

        /// OS Unknown

        /// </summary>

        OsUnknown = 0,



        /// <summary>

        /// SV Win OS

        /// </summary>

        SvWinOs = 1,



        /// <summary>

        /// SV LINUX OS

        /// </summary>

        SvLinuxOs = 2,



        /// <summary>

        /// SV SUN OS.

        /// </summary>

        SvSunOs = 3,



        /// <summary>

        /// SV HPUX OS.

        /// </summary>

        SvHPUXOs = 4,



        /// <summary>

        /// SV AIX OS.

        /// </summary>

        SvAixOs = 5

    }

}
