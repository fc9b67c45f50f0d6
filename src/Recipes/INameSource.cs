/*
 * Exposes a sequence of name strings for any type that supplies them.
 */
using System.Collections.Generic;

namespace Recipes
{
  public interface INameSource
  {
    IEnumerable<string> Names { get; }
  }
}
