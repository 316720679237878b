// Console entry of the gateway stand-in: dotnet run --project stubs/gateway -- PORT [CERT.pfx]
// Each stdin line is an operator command (push TEXT, wait, redirect PORT, mute).
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace gateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            X509Certificate2 certificate = args.Length > 1 ? X509CertificateLoader.LoadPkcs12FromFile(args[1], null) : null;
            Gateway gateway = new Gateway(int.Parse(args[0]), certificate);
            gateway.Start();
            Console.WriteLine("gateway on 127.0.0.1:" + gateway.Port + (certificate != null ? " (TLS)" : ""));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                    gateway.Command(line);
            }
            // stdin closed: keep serving
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
