/*
 * Runs calls over TLS against a gateway whose localhost certificate is issued by a test authority
 * created in memory. The connection succeeds while that authority sits in the current user's
 * trusted roots and ends in a fatal disconnect when it does not.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.torvinex.network;
using gateway;
using Xunit;

namespace tests
{
    /// <summary>
    /// The gateway serves the system's default TLS versions, as a current server does.
    /// </summary>
    public class TlsTests : NetworkTest
    {
        // Trusted in the CurrentUser Root store, an authority makes the chain trusted; a
        // self-signed server certificate there is not.
        private static readonly X509Certificate2 authority = Authority();

        /// <summary>
        /// Creates a self-signed CA certificate: the basic constraints extension marks it an
        /// authority, and its validity runs from a day back to two days ahead, covering the
        /// localhost certificates issued from it.
        /// </summary>
        private static X509Certificate2 Authority()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=test authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(2));
            }
        }

        /// <summary>
        /// Issues a localhost server certificate signed by the authority, with a DNS subject
        /// alternative name so host name checks pass, a Guid as its serial number and a validity
        /// inside the authority's. Exporting to PKCS#12 and loading it back gives a certificate
        /// with its own copy of the private key, no longer tied to the RSA object the using block
        /// disposes.
        /// </summary>
        private static X509Certificate2 LocalhostCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 certificate = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), Guid.NewGuid().ToByteArray()).CopyWithPrivateKey(key))
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
            }
        }

        /// <summary>
        /// Connects by the name localhost so it matches the certificate's DNS name, and allows 5000
        /// for the handshake.
        /// </summary>
        private NetworkConfiguration TlsConfig(Gateway tlsGateway)
        {
            NetworkConfiguration config = Config(tlsGateway.Port);
            config.host = "localhost";
            config.useSsl = true;
            config.connectionTimeout = 5000;
            return config;
        }

        [Fact]
        public void TrustedCertificateCarriesCalls()
        {
            // Loading from RawData copies only the public certificate, which is all the root store
            // needs.
            X509Certificate2 trusted = X509CertificateLoader.LoadCertificate(authority.RawData);
            using (X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                roots.Open(OpenFlags.ReadWrite);
                roots.Add(trusted);
                Gateway tlsGateway = StartGateway(LocalhostCertificate());
                try
                {
                    Connect(TlsConfig(tlsGateway));
                    Listener listener = Send(network, "secret");
                    Pump(() => listener.Answers.Count == 1);
                    Assert.Equal("secret", listener.Answers[0]);
                }
                finally
                {
                    tlsGateway.Stop();
                    // Removing the authority in finally keeps it out of the store for other tests,
                    // including the one that expects refusal.
                    roots.Remove(trusted);
                }
            }
        }

        [Fact]
        public void UntrustedCertificateIsRefused()
        {
            Gateway tlsGateway = StartGateway(LocalhostCertificate());
            try
            {
                // Without the authority in the roots the chain check fails, and the refusal ends
                // in fatal DISCONNECT with no connected event.
                Create(TlsConfig(tlsGateway)).Connect();
                Pump(() => events.Count == 2);
                Assert.Equal(new[] { "disconnected", "fatal DISCONNECT" }, events);
            }
            finally
            {
                tlsGateway.Stop();
            }
        }
    }
}
