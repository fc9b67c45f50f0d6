/*
 * Contract for timing events through an enabled flag, begin and complete.
 */
namespace Recipes
{
  internal interface ITimingTracker
  {
    bool IsEnabled { get; }

    void Begin( string event_name, string endpoint, long content_length );

    void Complete( in ProfileEvent results );
  }
}
