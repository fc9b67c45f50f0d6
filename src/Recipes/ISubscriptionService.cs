/*
 * Contract pairing a subscribe call with its matching unsubscribe call.
 */
namespace Recipes
{
  public interface ISubscriptionService
  {
    void Subscribe();

    void Unsubscribe();
  }
}
