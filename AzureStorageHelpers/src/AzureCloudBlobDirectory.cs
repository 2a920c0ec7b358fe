/*
 * Wraps a storage client blob directory and exposes only its URI and prefix, keeping the
 * underlying directory object internal to this assembly for other wrappers to use.
 */
using System;
using Microsoft.WindowsAzure.Storage.Blob;

namespace AzureStorageHelpers
{
    public class AzureCloudBlobDirectory
    {
        internal AzureCloudBlobDirectory(CloudBlobDirectory blobDirectory)
        {
            BlobDirectory = blobDirectory;
        }

        public Uri Uri
        {
            get { return BlobDirectory.Uri; }
        }

        public String Prefix
        {
            get { return BlobDirectory.Prefix; }
        }

        internal CloudBlobDirectory BlobDirectory { get; private set; }
    }
}
