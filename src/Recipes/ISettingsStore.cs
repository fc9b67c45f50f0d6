/*
 * Contract with a single operation that saves settings.
 */
namespace Recipes
{
  public interface ISettingsStore
  {
    void SaveSettings();
  }
}
