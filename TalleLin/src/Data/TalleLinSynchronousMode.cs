/*
 * Public sync levels whose numbers equal those of the internal SynchronousMode, so casting keeps
 * meaning.
 */
namespace TalleLin.Data;

public enum TalleLinSynchronousMode
{
    Off = 0,
    Normal = 1,
    Full = 2
}
