/*
 * Runs async work and turns an ApiErrorException with BadRequestCode, even when wrapped in an
 * AggregateException, into a default result; any other exception propagates.
 */
using System;
using System.Threading.Tasks;

namespace Recipes
{
    public static class TaskExtensions
    {
        public static bool IsSpecificError(Exception ex)
        {
            switch (ex is AggregateException ? ex.GetBaseException() : ex)
            {
                case ApiErrorException error when error.ErrorCode == ApiErrorException.BadRequestCode:
                    return true;
                default:
                    return false;
            }
        }
        public static async Task<o> RunAsync<o>(Func<Task<o>> a)
        {
            try
            {
                return await a();
            }
            catch (Exception ex) when (IsSpecificError(ex))
            {
                return default!;
            }
        }
        /// <summary>
        /// The non-generic form wraps the work as returning true, so the same filter applies and
        /// completion is still awaited.
        /// </summary>
        public static Task RunAsync(Func<Task> a) => RunAsync(async () => { await a(); return true; });
    }
}
