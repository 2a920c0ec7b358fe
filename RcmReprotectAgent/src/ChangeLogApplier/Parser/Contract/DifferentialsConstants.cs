using RcmReprotectAgent.Service;



namespace RcmReprotectAgent.ChangeLogApplier.Parser.Contract

{
    /// <summary>

    /// Changelog parser constants.

    /// </summary>

    public static class ChangeLogParserConstants

    {

        /// <summary>

        /// MD 5 length in bytes.

        /// </summary>

        public const int Md5ByteLength = 16;



        /// <summary>

        /// SV epoch diff.

        /// </summary>

        public const ulong SvEpochDiff = 116444736000000000;



        /// <summary>

        /// Maximum I/O size.

        /// </summary>

        public const ulong MaxIoSize = 16777216;



        /// <summary>

        /// Length hart.

        /// </summary>

        public const byte LengthBit = 0x1;



        /// <summary>

        /// Little endian.

        /// </summary>

        public const string LitleEndian = "DRTL";



        /// <summary>

        /// Big endian.

        /// </summary>

        public const string BigEndian = "DRTB";



        /// <summary>

        /// Per IO major version.

        /// </summary>

        public const uint PerIoVersionMajor = 2;



        /// <summary>

        /// Per IO minor version.

        /// </summary>

        public const uint PerIoVersionMinor = 0;



    }



    /// <summary>

    /// Differential tags header.

    /// </summary>

    public static class DifferentialTags

    {

        /// <summary>

        /// First tag marker of a per io change log (v1).

        /// </summary>

        public const string SVDTAGHEADER1NAME = "SVD1";

        /// <summary>

        /// Second marker of a per io change log (v2) - contains I/O details per I/O.

        /// </summary>

        public const string SVDTAGHEADER2NAME = "SVD2";

        /// <summary>

        /// TSFC

        /// </summary>

        public const string SVDTAGTSFCNAME = "TSFC";

        /// <summary>

        /// Tsfc v 2 string.

        /// </summary>

        public const string SVDTAGTSFCV2NAME = "TFV2";

        /// <summary>

        /// TSLC

        /// </summary>

        public const string SVDTAGTSLCNAME = "TSLC";

        /// <summary>

        /// Tslc v2 string.

        /// </summary>

        public const string SVDTAGTSLCV2NAME = "TLV2";

        /// <summary>

        /// USER

        /// </summary>

        public const string SVDTAGUSERNAME = "USER";

        /// <summary>

        /// LODC

        /// </summary>

        public const string SVDTAGLODCNAME = "LODC";

        /// <summary>

        /// DATA

        /// </summary>

        public const string SVDTAGDATAINFONAME = "DATA";

        /// <summary>

        /// DRTD

        /// </summary>

        public const string SVDTAGDIRTYBLOCKDATANAME = "DRTD";

        /// <summary>

        /// Dirty block data v2 header.

        /// </summary>

        public const string SVDTAGDIRTYBLOCKDATAV2NAME = "DDV2";

        /// <summary>

        /// Dirty block data v3 header.

        /// </summary>

        public const string SVDTAGDIRTYBLOCKDATAV3NAME = "DDV3";

        /// <summary>

        /// SKIP

        /// </summary>

        public const string SVDTAGSKIPNAME = "SKIP";

        /// <summary>

        /// OTHR

        /// </summary>

        public const string SVDTAGOTHRNAME = "OTHR";

        /// <summary>

        /// FOST

        /// </summary>

        public const string SVDTAGFOSTNAME = "FOST";

        /// <summary>

        /// CDPD

        /// </summary>

        public const string SVDTAGCDPDNAME = "CDPD";

        /// <summary>

        /// SOST

        /// </summary>

        public const string SVDTAGSOSTNAME = "SOST";

    }

}
