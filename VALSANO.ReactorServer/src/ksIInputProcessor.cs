/*
 * Contract for handling one ksInput across numUpdates updates, returning a bool.
 */
namespace VALSANO.Reactor.Server
{
    public interface ksIInputProcessor
    {
        bool ProcessInput(ksInput input, int numUpdates);
    }
}
