/*
 * Exercises a logger built on LoggerBaseEx in three ways. A long message is split into prefixed
 * chunks that reach an ILogger sink. A log context set before an await can still be read after it.
 * LogContextPropagator carries the context through a header dictionary to a second logger on
 * another thread. TestLogger supplies the event objects the base class asks for, and
 * CapturingLogger records each formatted message so a test can count the chunks and join them back
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using LoggerInterface;
using OpenTelemetry.Context.Propagation;
using Xunit;
using ExtLogger = Microsoft.Extensions.Logging.ILogger;
using ExtLevel = Microsoft.Extensions.Logging.LogLevel;

namespace LoggerInterface.Tests
{
    [DataContract]
    public class TestContext : LogContextBase { }

    public class TestEvent : DiagnosticEventBase { }

    /// <summary>
    /// Records the text the formatter produces for each Log call, in call order, so a test can
    /// inspect exactly what the logger sent.
    /// </summary>
    public class CapturingLogger : ExtLogger
    {
        public List<string> Messages = new List<string>();

        public void Log<TState>(ExtLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => this.Messages.Add(formatter(state, exception));
    }

    public class TestLogger : LoggerBaseEx<TestContext>
    {
        /// <summary>
        /// Gives the base class a Json.NET function that turns a string back into a TestContext,
        /// plus the sink for formatted messages; tests that only read the context pass null.
        /// </summary>
        public TestLogger(ExtLogger sink) : base("LoggerInterfaceTests", s => Newtonsoft.Json.JsonConvert.DeserializeObject<TestContext>(s), sink) { }

        /// <summary>
        /// Each overload returns a new TestEvent; the ones with an out parameter report Information
        /// level or mark the exception as known.
        /// </summary>
        public override EventBase GetEventObject(GenericEvent eventType) => new TestEvent();
        public override EventBase GetEventObject(int eventId, out TraceEventType traceLevel) { traceLevel = TraceEventType.Information; return new TestEvent(); }
        public override EventBase GetEventObject(string eventName, out TraceEventType traceLevel) { traceLevel = TraceEventType.Information; return new TestEvent(); }
        public override EventBase GetEventObject(Exception ex, out bool knownException) { knownException = true; return new TestEvent(); }
        public override EventBase GetLogContextMissingEventObject() => new TestEvent();
    }

    public class LoggerTests
    {
        [Fact]
        public void LongMessageIsSplitIntoChunksThatRejoin()
        {
            var sink = new CapturingLogger();
            var logger = new TestLogger(sink);
            logger.SetLogContext(new TestContext());
            // 24000 characters; at 9000 characters a chunk less the 79-character prefix, each
            // chunk holds 8921 message characters, so this takes 8921 + 8921 + 6158, three chunks.
            string message = new string('a', 12000) + new string('b', 12000);

            logger.LogInfo(CallInfo.Site(), message);

            Assert.Equal(3, sink.Messages.Count);
            // Each chunk's payload begins after the first six-character "]....." marker, so
            // cutting there and concatenating must give back the original text.
            string joined = string.Concat(sink.Messages.ConvertAll(m => m.Substring(m.IndexOf("].....") + 6)));
            Assert.Equal(message, joined);
            Assert.All(sink.Messages, m => Assert.StartsWith("[Message continued with Id: ", m));

            // 9000 characters a chunk less a 79-character prefix: this message ends where the second chunk ends.
            sink.Messages.Clear();
            // 2 × 8921 = 17842 characters fill exactly two chunks.
            logger.LogInfo(CallInfo.Site(), new string('c', 2 * (9000 - 79)));
            Assert.Equal(2, sink.Messages.Count);
        }

        [Fact]
        public async Task LogContextFlowsAcrossAwait()
        {
            // A null sink is enough here because only the stored context is read back.
            var logger = new TestLogger(null);
            var context = new TestContext { ClientRequestId = "req-1" };
            logger.SetLogContext(context);

            // The continuation may resume on another thread, so the asserts show the context
            // follows the async flow rather than the thread.
            await Task.Delay(10);

            Assert.Same(context, logger.GetLogContext());
            Assert.Equal("req-1", logger.GetClientRequestId());
        }

        [Fact]
        public void PropagatorInjectThenExtractCarriesTheContext()
        {
            var sender = new TestLogger(null);
            sender.SetLogContext(new TestContext { ClientRequestId = "req-2", SubscriptionId = "sub" });
            var headers = new Dictionary<string, string>();
            // Inject writes the sender's context into the dictionary through the setter callback;
            // the PropagationContext passed is just the default value.
            new LogContextPropagator(sender).Inject(default(PropagationContext), headers, (h, k, v) => h[k] = v);

            var receiver = new TestLogger(null);
            // Extraction runs on a thread-pool thread, so the receiver's context must come from
            // the headers; Wait turns a failed assert inside into a test failure.
            Task.Run(() =>
            {
                // The getter returns the header as a one-element array, or null when the key is
                // absent.
                new LogContextPropagator(receiver).Extract(default(PropagationContext), headers, (h, k) => h.TryGetValue(k, out var v) ? new[] { v } : null);
                Assert.Equal("req-2", receiver.GetClientRequestId());
                Assert.Equal("sub", receiver.GetSubscriptionId());
            }).Wait();
        }
    }
}
