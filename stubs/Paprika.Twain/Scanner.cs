// Stand-in for the Paprika.Twain scanner library (a TWAIN device): the project's code names only the
// namespace and calls none of its members, so this holds a device that is never there.
namespace Paprika.Twain
{
    public static class Scanner
    {
    }
}
