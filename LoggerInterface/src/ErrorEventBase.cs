/*
 * Error event with a code and name; LoggerBase logs it at Error level under the ErrorEvent id.
 */
namespace LoggerInterface
{
    public abstract class ErrorEventBase : EventBase
    {
        public int ErrorCode { get; set; }

        public string ErrorCodeName { get; set; }
    }
}
