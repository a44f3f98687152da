/*
 * Lets a service report whether it has a working implementation.
 */
namespace ISerialMP.Interop;
public interface Implemented
{
    public bool IsImplemented { get; }
}
