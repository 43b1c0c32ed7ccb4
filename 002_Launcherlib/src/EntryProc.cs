/*
 * Declares an empty internal class in the Launcherlib namespace.
 */
namespace Launcherlib
{
    class EntryProc
    {
    }
}
