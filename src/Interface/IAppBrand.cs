/*
 * Gives the per-brand values the app reads: display text, support contacts, links, the logo and
 * its background colour, certificate pins and server URLs.
 */
using Microsoft.Maui.Graphics;

namespace Selvaro.Interface
{
    public interface IAppBrand
    {
        string BrandName { get; }
        string LogoFileName { get; }
        string SupportEmail { get; }
        string FacebookID { get; }
        string SupportPhoneNumber { get; }
        string SupportSubjectLine { get; }
        string HelpURL { get; }
        string RoadmapURL { get; }
        /// <summary>
        /// DiscoveryURL, ServerURL and NLPUrl are the only settable members, and each has a Default
        /// counterpart.
        /// </summary>
        string DiscoveryURL { get; set; }
        string DefaultDiscoveryURL { get; }
        string ProductionDiscoveryURL { get; }
        string ServerURL { get; set; }
        string DefaultServerURL { get; }
        string[] CertificatePins { get; }
        string WebURLSuffix { get; }
        string NLPUrl { get; set; }
        string DefaultNLPUrl { get; }
        Color LogoBackgroundColor { get; }
    }
}
