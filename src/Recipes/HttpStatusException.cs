using System;

namespace Recipes
{
    /// <summary>An HTTP answer with a status code that is not a success.</summary>
    public class HttpStatusException : Exception
    {
        public HttpStatusException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        /// <summary>True when <paramref name="ex"/> or an exception inside it is a 401 answer.</summary>
        public static bool IsUnauthorized(Exception ex) => (ex is AggregateException ? ex.GetBaseException() : ex) is HttpStatusException { StatusCode: 401 };
    }
}
