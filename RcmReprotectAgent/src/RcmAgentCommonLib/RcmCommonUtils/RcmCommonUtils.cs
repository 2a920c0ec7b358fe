namespace RcmCommonUtils
{
    using System;
    using System.IO;
    using System.Linq;

    public static class PathUtils
    {
        /// <summary>
        /// The name with every character that a file name may not hold replaced by '_'.
        /// </summary>
        public static string SanitizedFileName(string name) =>
            new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' || c == ':' ? '_' : c).ToArray());
    }

    public static class RcmExceptionHelpers
    {
        /// <summary>
        /// The messages of the exception and its inner exceptions, outermost first.
        /// </summary>
        public static string GetMessage(Exception exception)
        {
            string message = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                message += " ---> " + inner.Message;
            }

            return message;
        }

        /// <summary>
        /// The first exception of type T, searching the exception, its inner exceptions and the
        /// exceptions an AggregateException holds, that matches the predicate (when one is given).
        /// </summary>
        public static T FindFirstExceptionOfType<T>(Exception exception, Func<T, bool> predicate = null)
            where T : Exception
        {
            if (exception == null)
            {
                return null;
            }

            if (exception is T match && (predicate == null || predicate(match)))
            {
                return match;
            }

            if (exception is AggregateException aggregate)
            {
                return aggregate.InnerExceptions.Select(e => FindFirstExceptionOfType(e, predicate)).FirstOrDefault(e => e != null);
            }

            return FindFirstExceptionOfType(exception.InnerException, predicate);
        }
    }
}
