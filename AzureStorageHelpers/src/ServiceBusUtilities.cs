using System;
using System.Threading.Tasks;
using LoggerInterface;
using static AzureStorageHelpers.AzureStorageHelperLibrary;
using Microsoft.ServiceBus.Messaging;

namespace AzureStorageHelpers
{
    /// <summary>
    /// Wraps Service Bus calls so that callers only ever see the library's own exception types.
    /// Transient bus failures, and connection-closing errors, become
    /// AzureStorageTransientErrorException, so callers can retry on that one type.
    /// </summary>
    public static class ServiceBusUtilities
    {
        #region Public methods

        /// <summary>
        /// Invokes an action on service bus and if a MessagingException is thrown then converts the thrown exception to internal
        /// exceptions thrown by storage helpers and a connection closing exception to an internal exception.
        /// </summary>
        /// <typeparam name="T">Type of object returned by method</typeparam>
        /// <param name="method">Service bus method</param>
        /// <param name="operationName">Operation name for function being executed. This will be used with the error
        /// message when exception happens.</param>
        /// <returns></returns>
        public static T Invoke<T>(Func<T> method, string operationName)
        {
            // Only MessagingException and the two connection-closing InvalidOperationException
            // messages are translated. Any other exception from the method, including other
            // InvalidOperationExceptions, passes through unchanged.
            try
            {
                // Invoke function
                return method();
            }
            catch (MessagingException messageException)
            {
                // The original exception is logged before it is wrapped, so the operation name and
                // full details are kept even if the caller only inspects the wrapper.
                Trace.LogException(CallInfo.Site(), messageException, $"Hit messaging exception while performing operation '{operationName}'.");

                // IsTransient is what separates retryable failures from permanent ones. Swapping
                // these two throws would make callers retry errors that cannot succeed.
                if (messageException.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(messageException);
                }

                // Non-transient messaging errors are rethrown as AzureMessagingException, with the
                // original as the inner exception.
                throw new AzureMessagingException(messageException);
            }
            catch (InvalidOperationException ioex) when (ioex.Message.Contains(ServiceBusConstants.ConnectionClosingException) ||
                ioex.Message.Contains(ServiceBusConstants.AmqpConnectionClosingMessageSuffix))
            {
                // A connection that is closing surfaces as InvalidOperationException, not
                // MessagingException. It is matched on message text, so a change in the bus
                // library's wording would stop this catch from matching.
                Trace.LogWarning(CallInfo.Site(), $"Hit connection closing exception while performing operation '{operationName}'. Treating this as a transient exception.");
                // This is logged only as a warning because the caller is expected to retry.
                throw new AzureStorageTransientErrorException(ioex);
            }
        }

        /// <summary>
        /// Invokes an action on service bus and if a MessagingException is thrown then converts the thrown exception to internal
        /// exceptions thrown by storage helpers and a connection closing exception to an internal exception.
        /// </summary>
        /// <param name="method">Service bus method</param>
        /// <param name="operationName">Operation name for function being executed. This will be used with the error
        /// message when exception happens.</param>
        public static void Invoke(Action method, string operationName)
        {
            // Same translation as the generic overload, for calls that return nothing.
            try
            {
                // Invoke function
                method();
            }
            catch (MessagingException messageException)
            {
                // The exception is logged with the operation name before it is wrapped.
                Trace.LogException(CallInfo.Site(), messageException, $"Hit messaging exception while performing operation '{operationName}'.");

                // Only transient messaging errors map to the retryable exception type.
                if (messageException.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(messageException);
                }

                // Permanent messaging errors are wrapped so callers can catch one library type.
                throw new AzureMessagingException(messageException);
            }
            catch (InvalidOperationException ioex) when (ioex.Message.Contains(ServiceBusConstants.ConnectionClosingException) ||
                ioex.Message.Contains(ServiceBusConstants.AmqpConnectionClosingMessageSuffix))
            {
                // The connection-closing case is matched by message text and treated as transient.
                Trace.LogWarning(CallInfo.Site(), $"Hit connection closing exception while performing operation '{operationName}'. Treating this as a transient exception.");
                throw new AzureStorageTransientErrorException(ioex);
            }
        }

        /// <summary>
        /// Invokes an async action on service bus and if a MessagingException is thrown then converts the thrown exception to internal
        /// exceptions thrown by storage helpers and a connection closing exception to an internal exception.
        /// </summary>
        /// <typeparam name="T">Type of object returned by method</typeparam>
        /// <param name="method">Service bus method</param>
        /// <param name="operationName">Operation name for function being executed. This will be used with the error
        /// message when exception happens.</param>
        /// <returns></returns>
        public static async Task<T> InvokeAsync<T>(Func<Task<T>> method, string operationName)
        {
            // Awaiting inside the try is required. Without the await, a faulted task would escape
            // these catch blocks untranslated.
            try
            {
                return await method();
            }
            catch (MessagingException messageException)
            {
                // The exception is logged with the operation name before it is wrapped.
                Trace.LogException(CallInfo.Site(), messageException, $"Hit messaging exception while performing operation '{operationName}'.");

                // Only transient messaging errors map to the retryable exception type.
                if (messageException.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(messageException);
                }

                throw new AzureMessagingException(messageException);
            }
            catch (InvalidOperationException ioex) when (ioex.Message.Contains(ServiceBusConstants.ConnectionClosingException) ||
                ioex.Message.Contains(ServiceBusConstants.AmqpConnectionClosingMessageSuffix))
            {
                // The connection-closing case is matched by message text and treated as transient.
                Trace.LogWarning(CallInfo.Site(), $"Hit connection closing exception while performing operation '{operationName}'. Treating this as a transient exception.");
                throw new AzureStorageTransientErrorException(ioex);
            }
        }

        /// <summary>
        /// Invokes an async action on service bus and if a MessagingException is thrown then converts the thrown exception to internal
        /// exceptions thrown by storage helpers and a connection closing exception to an internal exception.
        /// </summary>
        /// <param name="method">Service bus method</param>
        /// <param name="operationName">Operation name for function being executed. This will be used with the error
        /// message when exception happens.</param>
        public static async Task InvokeAsync(Func<Task> method, string operationName)
        {
            // The await must stay inside the try so that exceptions from the task are translated.
            try
            {
                // Invoke function
                await method();
            }
            catch (MessagingException messageException)
            {
                // The exception is logged with the operation name before it is wrapped.
                Trace.LogException(CallInfo.Site(), messageException, $"Hit messaging exception while performing operation '{operationName}'.");

                // Only transient messaging errors map to the retryable exception type.
                if (messageException.IsTransient)
                {
                    throw new AzureStorageTransientErrorException(messageException);
                }

                throw new AzureMessagingException(messageException);
            }
            catch (InvalidOperationException ioex) when (ioex.Message.Contains(ServiceBusConstants.ConnectionClosingException) ||
                ioex.Message.Contains(ServiceBusConstants.AmqpConnectionClosingMessageSuffix))
            {
                // The connection-closing case is matched by message text and treated as transient.
                Trace.LogWarning(CallInfo.Site(), $"Hit connection closing exception while performing operation '{operationName}'. Treating this as a transient exception.");
                throw new AzureStorageTransientErrorException(ioex);
            }
        }
        #endregion
    }
}
