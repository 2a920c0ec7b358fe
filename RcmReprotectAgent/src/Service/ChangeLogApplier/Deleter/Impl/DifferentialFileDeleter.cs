namespace RcmReprotectAgent.ChangeLogApplier.Deleter.Impl
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Service;
    using RcmAgentCommonLib.Storage.Contract;
    using RcmAgentCommonLib.Utilities;
    using RcmCommonUtils;
    using RcmContract;
    using RcmReprotectAgent.ChangeLogApplier.Deleter.Contract;
    using RcmReprotectAgent.Config;
    using RcmReprotectAgent.ErrorHandling;
    using RcmReprotectAgent.Service;
    using LoggingInterface = global::LoggerInterface;

    /// <summary>
    /// Differential file deleter implementation:
    /// * Deletes the differential file from the storage account
    /// * Deletes the local copy of the differential file
    /// </summary>
    public class DifferentialFileDeleter : IDifferentialFileDeleter
    {
        /// <summary>
        /// A provider that retrieves the authenticated UriBuilder for the given storage account. The UriBuilder will be
        /// scoped at the container-level. Using Uri from this UriBuilder enables us to natively interact with the storage
        /// account over HTTPS without needing to use the SDK.
        /// </summary>
        protected IContainerSharedAccessProvider AccessProvider { get; }

        protected LoggingInterface.ILogger LoggerInstance { get; }

        private IDifferentialFileDeleterTunables Tunables { get; }

        /// <summary>
        /// Service properties for the current service instance.
        /// </summary>
        private IServiceProperties ServiceProperties { get; }

        private ILogFileContainer ChangeLogContainer { get; }

        private string SourceMachineId { get; }

        private string SourceDeviceId { get; }

        private string TargetDeviceId { get; }

        private IReplicationStateManager ReplicationStateManager { get; }

        /// <summary>
        /// Drain log settings Object
        /// </summary>
        private ReprotectAgentDrainLogSettings DrainLogSettings { get; }

        /// <summary>
        /// Cancellation token source to signal pipeline cancellation
        /// </summary>
        private CancellationTokenSource PipelineCancellationTokenSource { get; }

        /// <summary>
        /// Cancellation token to be used while downloading differential file.
        /// </summary>
        private CancellationToken CancellationToken { get; }

        /// <summary>
        /// Event that gets set by the Transaction id monitor if settings change is detected.
        /// </summary>
        private ManualResetEvent SettingsChangedEvent { get; }

        /// <summary>
        /// Called by lease renewal handler to renew SB message lock and MT lease when processing is going on.
        /// </summary>
        private Action RequestMoreTimeCallback { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="changeLogContainer">Log File Container Object</param>
        /// <param name="replicationStateManager">Replication State Manager Object</param>
        /// <param name="drainLogSettings">Drain Log Settings for a Device Object</param>
        /// <param name="pipelineCancellationTokenSource">Pipeline Cancellation Token Source Object</param>
        /// <param name="cancellationToken">Cancellation Token Object</param>
        /// <param name="settingsChangedEvent">Setting Changed Event Handle</param>
        /// <param name="serviceTunables">Service Tunables</param>
        /// <param name="serviceProperties">Service Properties</param>
        /// <param name="accessProvider">Container Shared Access Provider Object</param>
        /// <param name="loggerInstance">Logger Object</param>
        /// <param name="requestMoreTimeCallback">Delegate.</param>
        public DifferentialFileDeleter(
            ILogFileContainer changeLogContainer,
            string sourceMachineId,
            string sourceDeviceId,
            string targetDeviceId,
            IReplicationStateManager replicationStateManager,
            ReprotectAgentDrainLogSettings drainLogSettings,
            CancellationTokenSource pipelineCancellationTokenSource,
            CancellationToken cancellationToken,
            ManualResetEvent settingsChangedEvent,
            IDifferentialFileDeleterTunables serviceTunables,
            IServiceProperties serviceProperties,
            IContainerSharedAccessProvider accessProvider,
            LoggingInterface.ILogger loggerInstance,
            Action requestMoreTimeCallback)
        {
            this.ChangeLogContainer = changeLogContainer;
            this.SourceMachineId = sourceMachineId;
            this.SourceDeviceId = sourceDeviceId;
            this.TargetDeviceId = targetDeviceId;
            this.ReplicationStateManager = replicationStateManager;
            this.DrainLogSettings = drainLogSettings;
            this.PipelineCancellationTokenSource = pipelineCancellationTokenSource;
            this.CancellationToken = cancellationToken;
            this.SettingsChangedEvent = settingsChangedEvent;
            this.Tunables = serviceTunables;
            this.ServiceProperties = serviceProperties;
            this.AccessProvider = accessProvider;
            this.LoggerInstance = loggerInstance;
            this.RequestMoreTimeCallback = requestMoreTimeCallback;

            // Enable/Disable the Nagle's Algorithm for this storage account
            Uri sharedAccessUri = this.AccessProvider.GetSharedAccessUri(
                this.DrainLogSettings.TransportSettings.StorageAccountArmId,
                this.DrainLogSettings.TransportSettings.ContainerName);

            // FindServicePoint returns the process-wide service point for this account's endpoint,
            // so turning Nagle off here also affects every other request the process sends to the
            // same host, scheme and port.
            if (!ServiceTunables.Instance.IsNaggleEnabled)
            {
                ServicePointManager.FindServicePoint(sharedAccessUri).UseNagleAlgorithm = false;
            }
        }

        /// <summary>
        /// Delete the input differential file that is downloaded in local and from the storage account.
        /// </summary>
        /// <param name="differentialFileToDelete">Differential file to delete.</param>
        /// <returns>Task Object</returns>
        public async Task DeleteDifferentialFileAsync(IDifferentialFileToDelete differentialFileToDelete)
        {
            // The blob is deleted before the local copy, so if the blob deletion fails the local
            // file is left in place.
            try
            {
                DateTime deleteOperationStartTimeUtc = DateTime.UtcNow;

                // Called before each step that may block for a long time, since the blob delete
                // alone may run for up to 600 seconds.
                this.RequestMoreTimeCallback();

                // Delete Blob from Storage Account
                double timeToDeleteBlobInMillis = await this.DeleteBlobAsync(differentialFileToDelete);

                // Called again because the blob delete may have used up much of the extended time.
                this.RequestMoreTimeCallback();

                // Get the locally downloaded data file
                var path = Path.Combine(Configurator.Instance.GetFolderForStoringFilesToDelete(this.SourceMachineId, this.SourceDeviceId, this.DrainLogSettings.TransportSettings.ContainerName), differentialFileToDelete.FileName);

                // Delete the local file
                this.DeleteLocalFile(path);

                // The start and end times cover the blob delete, the path lookup and the local
                // delete. TimeToDeleteBlobInMilliseconds covers only the remote call.
                DateTime deleteOperationEndTimeUtc = DateTime.UtcNow;

                // Stats are written only after both deletions succeed. A failed deletion never
                // reaches this point.
                if (this.Tunables.IsDeleteStatsLoggingEnabled)
                {
                    // Log Delete Time
                    RcmReprotectAgentMetrics.LogDeleteStats(
                        new RcmReprotectAgentMetrics.DeleteStatsAnnotationType(
                            new DeleteStats()
                            {
                                FileName = differentialFileToDelete.FileName,
                                DeleteStartTime = deleteOperationStartTimeUtc,
                                DeleteEndTime = deleteOperationEndTimeUtc,
                                TimeToDeleteBlobInMilliseconds = timeToDeleteBlobInMillis
                            }.JsonSerialize()));
                }
            }
            catch (Exception ex)
            {
                // Every failure, whether wrapped or not, cancels the whole pipeline before it is
                // rethrown. The bare throw keeps the original stack trace.
                this.LoggerInstance.LogException(LoggingInterface.CallInfo.Site(), ex, $"Deletion of '{differentialFileToDelete.FileName}' failed, aborting the pipleine.");
                this.PipelineCancellationTokenSource.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Returns the duration of the delete call alone in milliseconds, measured on a monotonic
        /// clock so that wall-clock changes cannot skew it. For example, a 1.5 second call returns
        /// 1500.0.
        /// </summary>
        private async Task<double> DeleteBlobAsync(IDifferentialFileToDelete differentialFileToDelete)
        {
            try
            {
                // Get the cloud blob ref.
                Uri sharedAccessUri = this.AccessProvider.GetSharedAccessUri(
                    this.DrainLogSettings.TransportSettings.StorageAccountArmId,
                    this.DrainLogSettings.TransportSettings.ContainerName);
                // The SAS URI is fetched again on every call rather than reusing the one read in
                // the constructor.
                CloudBlobContainer container = new CloudBlobContainer(sharedAccessUri);

                CloudPageBlob pageBlobCloudRef =
                    container.GetPageBlobReference(differentialFileToDelete.FileName);
                // A fresh client request id is used for each delete so that the request can be
                // matched in the service's request logs.
                OperationContext operationContext = new OperationContext()
                {
                    ClientRequestID = Guid.NewGuid().ToString()
                };

                // In this SDK, MaximumExecutionTime bounds the whole operation including retries,
                // not each single attempt.
                BlobRequestOptions options = new BlobRequestOptions()
                {
                    MaximumExecutionTime = TimeSpan.FromSeconds(600)
                };

                // Delete Blob
                MonotonicTime deleteBlobStartTime = MonotonicTime.Now;
                // DeleteIfExists treats a missing blob as success, so repeating a delete that
                // already went through does not fail. IncludeSnapshots is needed because the
                // service refuses to delete a blob that has snapshots unless they are deleted with
                // it.
                await pageBlobCloudRef.DeleteIfExistsAsync(Microsoft.WindowsAzure.Storage.Blob.DeleteSnapshotsOption.IncludeSnapshots, accessCondition: null, options: options, operationContext: operationContext);
                return (MonotonicTime.Now - deleteBlobStartTime).TotalMilliseconds;
            }
            catch (Exception e)
            {
                // Wrap the exception to give the caller, no need to throw any custom exception again.
                throw new RcmReprotectAgentException(
                        RcmReprotectAgentException.BlobDeletionFailed(differentialFileToDelete.FileName, this.DrainLogSettings.TransportSettings.ContainerName),
                        e);
            }
        }

        private void DeleteLocalFile(string filePath)
        {
            try
            {
                // File.Delete does not throw when the file itself is absent, so a missing local
                // copy is not a failure. A missing directory still throws.
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                // Wrap the exception to give the caller.
                throw new RcmReprotectAgentException(
                        RcmReprotectAgentException.LocalFileDeletionFailed(filePath),
                        e);
            }
        }
    }
}
