/*
 * Where the update dialog stands: checking the version service, settled on one answer, or
 * downloading the package; UpdateViewModel's flags and buttons follow it.
 */
namespace TalleLin.Studio.ViewModels;

public enum UpdateState
{
    Checking,
    UpToDate,
    Available,
    Downloading,
    Offline,
    Failed,
}
