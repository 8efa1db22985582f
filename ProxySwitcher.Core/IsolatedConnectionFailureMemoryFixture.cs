/*
 * Declares an internal sealed type whose only member is an empty parameterless constructor.
 */
namespace ProxySwitcher.Core;

internal sealed class IsolatedConnectionFailureMemoryFixture
{
    public IsolatedConnectionFailureMemoryFixture()
    {
    }
}
