/*
 * Public choice between a private and a shared cache, with Private as the default.
 */
namespace TalleLin.Data;

public enum TalleLinCacheMode
{
    Private = 0,
    Shared = 1
}
