namespace RcmReprotectAgent.ChangeLogApplier.Contract

{
    /// <summary>

    /// Differential file processing state.

    /// </summary>

    public enum DifferentialFileProcessingState

    {

        /// <summary>

        /// File to be downloaded.

        /// </summary>

        Downloadable,



        /// <summary>

        /// File downloaded and ready to parse

        /// </summary>

        ReadyToParseAndValidate,



        /// <summary>

        /// File parsed and ready to apply

        /// </summary>

        ReadyToApply,



        /// <summary>

        /// File applied and ready to delete

        /// </summary>

        ReadyToDelete,



        /// <summary>

        /// File deleted

        /// </summary>

        Deleted

    }

}
