/*
 * Wraps a storage client queue message, built either around one received from the service or from
 * string content, and exposes its identifiers, dequeue count, text and times converted to UTC.
 */
using System;
using Microsoft.WindowsAzure.Storage.Queue;

namespace AzureStorageHelpers
{
    public class AzureCloudQueueMessage
    {
        internal AzureCloudQueueMessage(CloudQueueMessage message)
        {
            Message = message;
        }

        /// <summary>
        /// Used by New to build an outgoing message from plain text.
        /// </summary>
        internal AzureCloudQueueMessage(string content)
        {
            Message = new CloudQueueMessage(content);
        }

        public DateTime? InsertionTime
        {
            get
            {
                // Stays null when the message carries no insertion time; otherwise the offset
                // value is converted to its UTC DateTime, dropping the offset.
                DateTime? retValue = null;
                if (Message.InsertionTime.HasValue)
                {
                    retValue = Message.InsertionTime.Value.UtcDateTime;
                }
                return retValue;
            }
        }

        public DateTime? ExpirationTime
        {
            get
            {
                // Same null-to-null, offset-to-UTC conversion as InsertionTime.
                DateTime? retValue = null;
                if (Message.ExpirationTime.HasValue)
                {
                    retValue = Message.ExpirationTime.Value.UtcDateTime;
                }
                return retValue;
            }
        }

        public string PopReceipt
        {
            get
            {
                return Message.PopReceipt;
            }
        }

        public string Id
        {
            get
            {
                return Message.Id;
            }
        }

        public int DequeueCount
        {
            get
            {
                return Message.DequeueCount;
            }
        }

        public string AsString
        {
            get
            {
                return Message.AsString;
            }
        }

        internal CloudQueueMessage Message { get; private set; }

        /// <summary>
        /// Public factory, needed because both constructors are internal to this assembly.
        /// </summary>
        public static AzureCloudQueueMessage New(string content)
        {
            return new AzureCloudQueueMessage(content);
        }

        /// <summary>
        /// Replaces the wrapped message's content in place, so AsString reads the new text
        /// afterwards.
        /// </summary>
        public void SetMessageContent(string newContent)
        {
            Message.SetMessageContent(newContent);
        }
    }
}
