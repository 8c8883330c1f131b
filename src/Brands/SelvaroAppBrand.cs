/*
 * Supplies the app's fixed branding, contact and endpoint values through IAppBrand. The Default*
 * properties always return the built-in addresses. The constructor copies them into the settable
 * DiscoveryURL, ServerURL and NLPUrl, which start equal to the defaults and can be changed at
 * runtime without losing the originals.
 */
using Selvaro.Interface;

namespace Selvaro.Brands;

public class SelvaroAppBrand : IAppBrand
{
    public string BrandName
    { get { return "T-Res"; } }

    public string LogoFileName
    { get { return "selvaro_logo"; } }

    public Color LogoBackgroundColor
    {
        get
        {
            // Both theme branches return the same colour, so the logo background is identical in
            // light and dark mode.
            return AppInfo.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#0171B8") : Color.FromArgb("#0171B8");
        }
    }

    public string SupportEmail
    { get { return "support@app.example"; } }

    public string FacebookID
    { get { return "YOUR_FACEBOOK_ID"; } }

    public string SupportPhoneNumber
    { get { return "+1 (555) 555-0100"; } }

    public string HelpURL
    { get { return "https://help.app.example/hc/en-us"; } }

    public string RoadmapURL
    { get { return "https://roadmap.app.example"; } }

    public string SupportSubjectLine
    { get { return "T-RES Mobile"; } }

    public string DefaultDiscoveryURL
    { get { return "https://id.app.example"; } }

    public string ProductionDiscoveryURL
    {
        // Always equals DefaultDiscoveryURL, regardless of any value later assigned to
        // DiscoveryURL.
        get { return DefaultDiscoveryURL; }
    }

    public string DiscoveryURL { get; set; }

    public string DefaultServerURL
    { get { return "https://www.app.example/SelvaRo2Server/SelvaroWs"; } }

    public string ServerURL { get; set; }

    public string DefaultNLPUrl
    { get { return "https://nlp.app.example/api"; } }

    public string NLPUrl { get; set; }

    public string WebURLSuffix
    {
        get { return "/SelvaroWs"; }
    }

    /// <summary>
    /// Each read builds a new three-element array of "sha256/"-prefixed base64 pin strings.
    /// </summary>
    public string[] CertificatePins
    { get { return ["sha256/r7NaCSzGiXtavCoXf8bpk1o0j5PPgG2T83QrsPGxkPI=", "sha256/nANcNq0h+UGEaVvGj7QtqNBIdpr2JoO7mBaRpT7+2WE=", "sha256/CAh9hv9YWkPUTUNTue12m0MsFbjn4ltqGF3x4zCtRS0="]; } }

    /// <summary>
    /// The settable URLs get their starting values here, so they are never null on a freshly built
    /// instance.
    /// </summary>
    public SelvaroAppBrand()
    {
        DiscoveryURL = DefaultDiscoveryURL;
        ServerURL = DefaultServerURL;
        NLPUrl = DefaultNLPUrl;
    }
}
