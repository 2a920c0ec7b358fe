/*
 * Carries the logger's log context across process boundaries as one JSON header named by
 * HeaderName. Inject serializes the logger's current ILogContext with Json.NET and writes it
 * through the setter. Extract reads the header back and hands its first value to the logger's
 * SetLogContext. Neither method changes the PropagationContext it is given; the only effect is on
 * the logger's stored context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTelemetry.Context.Propagation;
using Newtonsoft.Json;
namespace LoggerInterface
{
    public class LogContextPropagator : TextMapPropagator
    {
        public const string HeaderName = "x-ms-loggerinterface-logcontext";
        private ILogger logger;
        private bool changeServiceActivityIdDuringInjection;

        public LogContextPropagator(ILogger logger, bool changeServiceActivityIdDuringInjection = false)
        {
            this.logger = logger;
            this.changeServiceActivityIdDuringInjection = changeServiceActivityIdDuringInjection;
        }

        public override ISet<string> Fields => new HashSet<string> { HeaderName };

        public override PropagationContext Extract<T>(PropagationContext context, T carrier, Func<T, string, IEnumerable<string>> getter)
        {
            if(carrier == null)
            {
                return context;
            }

            if(getter == null)
            {
                return context;
            }

            var headerValue = getter.Invoke(carrier, HeaderName);
            if(headerValue != null && headerValue.Any())
            {
                // Only the first value is used when the header appears more than once; an absent
                // or empty header leaves the logger untouched.
                var propagatedLogContext = headerValue.First();
                this.logger.SetLogContext(propagatedLogContext);
            }

            return context;
        }

        public override void Inject<T>(PropagationContext context, T carrier, Action<T, string, string> setter)
        {
            if(carrier == null)
            {
                return;
            }

            if(setter == null)
            {
                return;
            }

            ILogContext logContext;
            if (changeServiceActivityIdDuringInjection)
            {
                // The id is written through the first GetLogContext result and the context is then
                // read again, so the header carries the new id only when both calls return the
                // same instance.
                this.logger.GetLogContext().ServiceActivityId = Guid.NewGuid().ToString();
                logContext = this.logger.GetLogContext();
            }
            else
            {
                logContext = this.logger.GetLogContext();
            }

            var serializedLogContext = JsonConvert.SerializeObject(logContext);
            setter(carrier, HeaderName, serializedLogContext);
        }

    }
}
