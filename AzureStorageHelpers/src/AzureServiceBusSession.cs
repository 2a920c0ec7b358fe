/*
 * Wraps a Service Bus MessageSession so callers can receive and peek messages, read and write
 * session state, renew the session lock and close the session on Dispose. Each operation method
 * runs its session call through ServiceBusUtilities.Invoke or InvokeAsync, tagged with the calling
 * method's name; GetState and SetState also run inside the retry policy. Receive and peek methods
 * wrap each BrokeredMessage in an AzureServiceBusMessage, which then owns it. Any message obtained
 * but not handed over is disposed in a finally block.
 */
namespace AzureStorageHelpers {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using LoggerInterface;
    using Microsoft.ServiceBus.Messaging;
    using Polly;

    public class AzureServiceBusSession : IDisposable {
        /// <summary>
        /// Used only by GetState and SetState; the constructor falls back to
        /// ServiceBusConstants.DefaultServiceBusRetryPolicy when none is given.
        /// </summary>
        private readonly Policy retryPolicy;
        /// <summary>
        /// How long Receive and ReceiveBatch wait on the server when the caller passes no wait
        /// time.
        /// </summary>
        private readonly TimeSpan defaultServerWaitTime = TimeSpan.FromSeconds(10);

        internal AzureServiceBusSession(MessageSession session, Policy retryPolicy = null) {
            this.Session = session;
            this.retryPolicy = retryPolicy ?? ServiceBusConstants.DefaultServiceBusRetryPolicy;
        }

        public string SessionId {
            get {
                return this.Session.SessionId;
            }
        }

        /// <summary>
        /// Time until which this receiver holds the session lock; RenewLock extends it.
        /// </summary>
        public DateTime LockedUntilUtc {
            get {
                return this.Session.LockedUntilUtc;
            }
        }

        internal MessageSession Session { get; private set; }

        /// <summary>
        /// Closes the underlying MessageSession through ServiceBusUtilities.Invoke, like the other
        /// session calls.
        /// </summary>
        public void Dispose() {
            ServiceBusUtilities.Invoke(() => {
                this.Session.Close();
            },
            CallInfo.Site().MethodName);
        }

        /// <summary>
        /// Only the session id is written, followed by a line break.
        /// </summary>
        public override string ToString() {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("SessionId           : " + this.SessionId);
            return stringBuilder.ToString();
        }

        public AzureServiceBusMessage Receive(TimeSpan? serverWaitTime = default(TimeSpan?)) {
            BrokeredMessage message = null;
            // A null wait time uses the 10-second default.
            TimeSpan waitTime = serverWaitTime ?? this.defaultServerWaitTime;
            try {
                Func<AzureServiceBusMessage> action = () => {
                    // Receive returns null when no message arrives within the wait time, and this
                    // method then returns null too.
                    message = this.Session.Receive(waitTime);
                    if (message != null) {
                        var azureServiceBusMessage = new AzureServiceBusMessage(message);

                        // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                        message = null;
                        return azureServiceBusMessage;
                    }

                    return null;
                };

                // Invoke hands back the action's result, so a null from an empty session passes
                // straight through.
                return ServiceBusUtilities.Invoke(
                    action,
                    CallInfo.Site().MethodName);
            } finally {
                // Runs only if a message was received but not yet wrapped, e.g. when the
                // AzureServiceBusMessage constructor throws; after a handover, message is null and
                // nothing is disposed.
                message?.Dispose();
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the session yields no batch; messageCount is
        /// passed through unchanged.
        /// </summary>
        public async Task<List<AzureServiceBusMessage>> ReceiveBatchAsync(int messageCount, TimeSpan? serverWaitTime = default(TimeSpan?)) {
            var messages = new List<AzureServiceBusMessage>();
            TimeSpan waitTime = serverWaitTime ?? this.defaultServerWaitTime;
            IEnumerable<BrokeredMessage> brokeredMessages = null;
            try {
                await ServiceBusUtilities.InvokeAsync(
                    async () => {
                        brokeredMessages = await this.Session.ReceiveBatchAsync(messageCount, waitTime);
                        if (brokeredMessages != null) {
                            // ToList wraps every message before the list is assigned, so a throw
                            // partway through leaves brokeredMessages set and the finally block
                            // disposes the whole batch, including messages already wrapped.
                            messages = brokeredMessages.Select(msg => new AzureServiceBusMessage(msg)).ToList();

                            // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                            brokeredMessages = null;
                        }
                    },
                    CallInfo.Site().MethodName);
            } finally {
                if (brokeredMessages != null) {
                    foreach (var message in brokeredMessages) {
                        message.Dispose();
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Synchronous counterpart of ReceiveBatchAsync, with the same ownership and empty-list
        /// rules.
        /// </summary>
        public List<AzureServiceBusMessage> ReceiveBatch(int messageCount, TimeSpan? serverWaitTime = default(TimeSpan?)) {
            var messages = new List<AzureServiceBusMessage>();
            TimeSpan waitTime = serverWaitTime ?? this.defaultServerWaitTime;
            IEnumerable<BrokeredMessage> brokeredMessages = null;

            try {
                ServiceBusUtilities.Invoke(
                    () => {
                        brokeredMessages = this.Session.ReceiveBatch(messageCount, waitTime);
                        if (brokeredMessages != null) {
                            messages = brokeredMessages.Select(msg => new AzureServiceBusMessage(msg)).ToList();

                            // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                            brokeredMessages = null;
                        }
                    },
                    CallInfo.Site().MethodName);
            } finally {
                if (brokeredMessages != null) {
                    foreach (var message in brokeredMessages) {
                        message.Dispose();
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Like Receive, but reads without locking or removing the message; returns null when none
        /// is available.
        /// </summary>
        public AzureServiceBusMessage Peek() {
            BrokeredMessage message = null;
            try {
                Func<AzureServiceBusMessage> action = () => {
                    message = this.Session.Peek();
                    if (message != null) {
                        var azureServiceBusMessage = new AzureServiceBusMessage(message);

                        // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                        message = null;
                        return azureServiceBusMessage;
                    }

                    return null;
                };

                return ServiceBusUtilities.Invoke(
                    action,
                    CallInfo.Site().MethodName);
            } finally {
                message?.Dispose();
            }
        }

        /// <summary>
        /// Unlike the receive methods, takes no wait time; a null batch gives an empty list.
        /// </summary>
        public async Task<List<AzureServiceBusMessage>> PeekBatchAsync(int messageCount) {
            var messages = new List<AzureServiceBusMessage>();
            IEnumerable<BrokeredMessage> brokeredMessages = null;
            try {
                await ServiceBusUtilities.InvokeAsync(
                    async () => {
                        brokeredMessages = await this.Session.PeekBatchAsync(messageCount);
                        if (brokeredMessages != null) {
                            messages = brokeredMessages.Select(msg => new AzureServiceBusMessage(msg)).ToList();

                            // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                            brokeredMessages = null;
                        }
                    },
                    CallInfo.Site().MethodName);
            } finally {
                if (brokeredMessages != null) {
                    foreach (var message in brokeredMessages) {
                        message.Dispose();
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Synchronous counterpart of PeekBatchAsync, disposing unwrapped messages the same way.
        /// </summary>
        public List<AzureServiceBusMessage> PeekBatch(int messageCount) {
            var messages = new List<AzureServiceBusMessage>();
            IEnumerable<BrokeredMessage> brokeredMessages = null;

            try {
                ServiceBusUtilities.Invoke(
                    () => {
                        brokeredMessages = this.Session.PeekBatch(messageCount);
                        if (brokeredMessages != null) {
                            messages = brokeredMessages.Select(msg => new AzureServiceBusMessage(msg)).ToList();

                            // ownership is now transfered to AzureServiceBusMessage object, no this finally block should skip disposing
                            brokeredMessages = null;
                        }
                    },
                    CallInfo.Site().MethodName);
            } finally {
                if (brokeredMessages != null) {
                    foreach (var message in brokeredMessages) {
                        message.Dispose();
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// The retry policy wraps the Invoke call, so each attempt goes through Invoke again; the
        /// returned stream is decoded as UTF-8 and disposed after reading.
        /// </summary>
        public string GetState() {
            using (Stream state = this.retryPolicy.Execute(
                ctx => {
                    return ServiceBusUtilities.Invoke(
                            () => {
                                return this.Session.GetState();
                            }, CallInfo.Site().MethodName);
                }, new Context("GetState"))) {
                if (state != null) {
                    using (StreamReader reader = new StreamReader(state, Encoding.UTF8)) {
                        return reader.ReadToEnd();
                    }
                }
            }

            // Reached when the session has no state stream.
            return null;
        }

        /// <summary>
        /// Mirror of GetState: the text is stored as UTF-8 bytes so GetState decodes it back
        /// unchanged.
        /// </summary>
        public void SetState(string state) {
            this.retryPolicy.Execute(
                ctx => {
                    ServiceBusUtilities.Invoke(
                        () => {
                            // The bytes and stream are rebuilt inside the lambda, so each retry
                            // attempt sends a fresh stream starting at position zero.
                            byte[] byteArray = Encoding.UTF8.GetBytes(state);
                            using (MemoryStream stream = new MemoryStream(byteArray)) {
                                this.Session.SetState(stream);
                            }
                        }, CallInfo.Site().MethodName);
                }, new Context("SetState"));
        }

        /// <summary>
        /// Extends the session lock; unlike GetState and SetState, this call is not wrapped in the
        /// retry policy.
        /// </summary>
        public void RenewLock() {
            ServiceBusUtilities.Invoke(
                () => {
                    this.Session.RenewLock();
                },
                CallInfo.Site().MethodName);
        }
    }
}
