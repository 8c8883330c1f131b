/*
 * A plain record for one licence entry; every string starts empty, so a value that is never set
 * reads as empty rather than null.
 */
namespace Selvaro.Model.SQL;

/// <summary>One third-party package of packages.json, listed by LicensesPage.</summary>
public class Package
{
    public string PackageId { get; set; } = string.Empty;
    public string PackageVersion { get; set; } = string.Empty;
    public string PackageProjectUrl { get; set; } = string.Empty;
    public string License { get; set; } = string.Empty;
    public string LicenseUrl { get; set; } = string.Empty;
}
