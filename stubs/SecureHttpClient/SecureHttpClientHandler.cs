// Stand-in for SecureHttpClient (certificate pinning): only the members Selvaro calls.
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Javax.Net.Ssl;
using Microsoft.Extensions.Logging;

namespace SecureHttpClient;

/// <summary>On TLS, a host with pins must present a certificate in its chain whose public key
/// hash ("sha256/" + base64 of SHA-256 of the SubjectPublicKeyInfo) is one of them, else the
/// handshake fails with SSLPeerUnverifiedException (inside an AuthenticationException); the chain must also be trusted. Plain http
/// is not checked.</summary>
public class SecureHttpClientHandler : HttpClientHandler
{
    readonly Dictionary<string, string[]> pins = new(StringComparer.OrdinalIgnoreCase);
    readonly ILogger logger;

    public SecureHttpClientHandler(ILogger logger)
    {
        this.logger = logger;
        ServerCertificateCustomValidationCallback = Validate;
    }

    public void AddCertificatePinner(string hostname, string[] pins) => this.pins[hostname] = pins;

    bool Validate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (pins.TryGetValue(request.RequestUri.Host, out var hostPins))
        {
            var presented = chain.ChainElements.Select(e => e.Certificate)
                .Select(c => "sha256/" + Convert.ToBase64String(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo())))
                .ToList();
            if (!presented.Any(hostPins.Contains))
            {
                var message = $"Certificate pinning failure for {request.RequestUri.Host}: presented {string.Join(", ", presented)}";
                logger?.LogWarning(message);
                // Wrapped as on Android, where the failed handshake carries the pinning exception.
                throw new AuthenticationException(message, new SSLPeerUnverifiedException(message));
            }
        }
        return errors == SslPolicyErrors.None;
    }
}
