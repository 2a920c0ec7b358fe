namespace RcmAgentCommonLib.Utilities
{
    using System;
    using System.IO;
    using global::LoggerInterface;
    using RcmAgentCommonLib.ErrorHandling;
    using RcmAgentCommonLib.Service;

    /// <summary>
    /// Lets one command of a service run at a time: holds a lock file beside the configuration
    /// file until disposed; a second holder fails.
    /// </summary>
    public sealed class SingletonApp : IDisposable
    {
        private readonly FileStream lockFile;

        public SingletonApp(ILogger logger, IServiceProperties serviceProperties)
        {
            string path = Path.Combine(Path.GetDirectoryName(serviceProperties.ConfigFilePath), serviceProperties.ServiceName + ".lock");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                this.lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                logger.LogError(CallInfo.Site(), "Another instance of '{0}' holds '{1}'.", serviceProperties.ServiceName, path);
                throw RcmAgentException.AnotherInstanceRunning(serviceProperties.ServiceName);
            }
        }

        public void Dispose()
        {
            this.lockFile.Dispose();
        }
    }
}
