using System;

namespace Recipes
{
    /// <summary>
    /// An error the sync server reported in its answer: a numeric code and a message, with an
    /// optional detail (e.g. which input was refused).
    /// </summary>
    public class ApiErrorException : Exception
    {
        public const int GeneralFailureCode = 0;
        public const int InvalidTokenCode = 1;
        public const int BadRequestCode = 2;
        public const int InvalidInputCode = 3;
        public const int InvalidArgumentCode = 4;
        public const int AccessDeniedCode = 5;
        public const int RateLimitedCode = 6;
        public const int MaintenanceCode = 7;
        public const int ServiceUnavailableCode = 8;

        public ApiErrorException(int errorCode, string message, string detail = null) : base(message)
        {
            ErrorCode = errorCode;
            Detail = detail;
        }

        public int ErrorCode { get; }

        public string Detail { get; }

        public static bool IsInvalidInputError(Exception ex) => Find(ex)?.ErrorCode == InvalidInputCode;

        public static bool IsAccessDeniedError(Exception ex) => Find(ex)?.ErrorCode == AccessDeniedCode;

        /// <summary>The detail of the server error inside <paramref name="ex"/>, else its message.</summary>
        public static string GetErrorDetail(Exception ex)
        {
            var error = Find(ex);
            return error?.Detail ?? error?.Message ?? ex?.Message;
        }

        private static ApiErrorException Find(Exception ex) => (ex is AggregateException ? ex.GetBaseException() : ex) as ApiErrorException;
    }
}
