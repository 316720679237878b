using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.torvinex.network;
using gateway;
using Xunit;

namespace tests
{
    /// <summary>
    /// Needs OPENSSL_CONF naming openssl.cnf (TLS 1.0), as the README's test command sets it.
    /// </summary>
    public class TlsTests : NetworkTest
    {
        private static X509Certificate2 SelfSignedForLocalhost()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
            }
        }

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
            X509Certificate2 certificate = SelfSignedForLocalhost();
            X509Certificate2 trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
            using (X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                roots.Open(OpenFlags.ReadWrite);
                roots.Add(trusted);
                Gateway tlsGateway = StartGateway(certificate);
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
                    roots.Remove(trusted);
                }
            }
        }

        [Fact]
        public void UntrustedCertificateIsRefused()
        {
            Gateway tlsGateway = StartGateway(SelfSignedForLocalhost());
            try
            {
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
