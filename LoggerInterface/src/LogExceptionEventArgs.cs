/*
 * Passed to OnLogException once per logged exception; Message holds the full formatted log text.
 */
namespace LoggerInterface
{
    using System;

    public sealed class LogExceptionEventArgs : EventArgs
    {
        public CallInfo CallInfo { get; set; }

        public Exception Exception { get; set; }

        public string Message { get; set; }
    }
}
