using System;

namespace Recipes
{
    /// <summary>A running span of <see cref="Profiler"/>; disposing it ends the span.</summary>
    internal struct ProfileScope : IDisposable
    {
        private readonly string name;
        private readonly string detail;
        private long beginTimestamp;

        public ProfileScope(string name, string detail, long beginTimestamp)
        {
            this.name = name;
            this.detail = detail;
            this.beginTimestamp = beginTimestamp;
        }

        public void Dispose()
        {
            // A default scope (profiler off) and a second Dispose do nothing.
            if (beginTimestamp == 0)
                return;
            Profiler.Finish(name, detail, beginTimestamp);
            beginTimestamp = 0;
        }
    }
}
