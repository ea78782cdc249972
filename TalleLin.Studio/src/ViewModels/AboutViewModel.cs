/*
 * Texts of the About window: product name, version, description, copyright, the privacy note and
 * the website the link opens.
 */
using System.Globalization;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>What the About window shows.</summary>
public sealed class AboutViewModel
{
    public string Title => Strings.AboutTitle;
    public string ProductName => Strings.AppTitle;
    public string VersionText => string.Format(CultureInfo.CurrentCulture, Strings.AboutVersion, ProductInfo.Version);
    public string Description => Strings.AboutDescription;
    public string Copyright => Strings.AboutCopyright;
    public string LicenseText => Strings.AboutPrivacy;

    /// <summary>The site AboutWindow opens, shown without its scheme.</summary>
    public string WebsiteText => "vendor-site.example";
}
