using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    /// <summary>
    /// A portal on 127.0.0.1 that answers every request with one status and JSON body, as a portal
    /// answers an error. It speaks HTTPS, as the token generators force, with a self-signed
    /// certificate for 127.0.0.1 that this process's web requests accept while it runs.
    /// </summary>
    sealed class LocalPortal : IDisposable
    {
        // PKCS#12 without a password: CN=127.0.0.1, RSA 2048, valid until 2126.
        const string Certificate = "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIF/le8rVOmU0CAggAgIIDaM7uvwXmte4WcAt+BfqZtY1VRZ7TSteJrWllEWJ3cFaM49hrjiNzSi0qfYSLfVgs5tnIWyIRoa34K1HVX0sMXTiugyKWgtyWGKPn1wUy5cP8Dy8QGyT7c8vJIEQDll8BmJ+pQzTCMgpS07RRr0Wz7E/ZCdrhBtsopkfLN9eobJIcbrUTOQhd6bcBulSvYI6zBiwxyOrVGvU4QyJWEnIvxZVg+wS06UfUqVSMpYxPjI8LM7qmyiADiTwQNbYzL0VgKNW0PQ/9BjvNIAnmRddZUE1uuNjN5YirtZFteMBA3gI6nhMpSxP+T/JNLAs90YIgbc5zewlyHV6fX5ncfF6WRsNhSzp+MvCoKg+PbMiXEMu8pyzP7+FJqWgri0krL0z3wvowv5uxF6VUQ64Ib8S5lJ7HjyhkeqylfaE7HJjL/effj68IwRLZfzVABzffwOUfu4np6taI2WNdxvBUuaz52F5cfdigymnFM5rbxhgZc4KRr0nrdTDTv5tlopdIxqiHefTJQpp/rLyCeYs2/vVH56BHO/q4OR9QCUif/Xf8xo/S77rOzB075mmy2M/S16khR4gI1zcWOG9Nam1ztjWYdGRTqYFimZ0mVhhPVrVN5yu14HOH4s/kWGtsO+L1qUX6ZkspXEue1GOhVCxlVaAene37ziuujXuh0D9ME1fXHBX5Ly6w+w21bNd/XVakDpZkIsU4WYMkZXJceGoyFoaUuS7/59Njy7fFMbGxJbLMBf4Be98oh9S559BET04W/55tORaHW5J+Jc3EwfTmvIvGxn/yYwi4Ev1TszqIpZ8xkTZ290CABjeUvja0DGOp3z4Ci3rcRxRXIt/kozpHwabrPI6SYm4e/9gpTvO2Ws4BteIatkIOhT5sSIqsKxnmwhn9xxQbCCLrbr/ipUO/hT0a0/f8lXUPoc1E0C6/Mh3rX1wMuEe0qb6NPy94IMD8+5fnWJH3BABcp5bJZj5RlE9tQx5FgmvqpO4xmUSaWPMTPg0RmsSZy7uvJjYOXisc9j7ma1P/u/VbcX3PKOSrC7KHv/IKWBaaCXFHFkgIpzMI+Y50YHyaZpe1qSoCeUpeqTu8yWmRHbihOVHD3uR1rzORQDIZF6IqunMdV+iKWnRF5TlGxgAf3rq1A9bIAZ9CL0YckK+qadglzLGbMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECOB8RFOONAXGAgIIAASCBMgcvzY71CjnzCS4mDsI9zUhMSg2CYzlicl1GO2Jvwcn1F3nvER5xF0/sJHYGmOa2Qp2Meu807hm5ahv86aF5hEf3Oz8hXXAIauSOWpUNRH4/kkiKy6aVTSpwfesG0wxZvyOAX5pYli1xA4I6WiEhXhfD1MMb9YI2FKQPxWKxp6cwTZVW1ZRPjw9ok/uThxCHNSZFmGJwa3Xb9TtCAFwSyiD+mi0ZXXMkng97re14XLolmci4p+2b9b5F1N8B/nC7JNpQv9VHHVJASX9dKpPcDrU4EAlmvX3DyN3Slr9r+9M4APK9rKEBFRwtrMqUWmvlRtooKPNL9qVORYO8mFej5oBqg+q4zCkJGnOrzlT8TyOO93L13WkImZgxnVKuflI8GIfbPkeRfTYx2CCIl4OUp3+jud/atHSBGmXsqE94TN0oxkeiWHbw/Ohyt+e0oQjz0uqy+/yEcx2wd/hYZRiPVQxR40I/WIvSVWL5vFOx0mnaMsvVI9nWSoV13xjCMjPIo9kTyIAzO3xFuZKiW51cQrWFjm4IGQlOtGbINkD7XSAwMUBFmSA8XNL4XpHF3OzAmEGxnVFAbCV3o1AP+zvuTfKciiBYP2S00+Q5h2Q4moOPLLINEDpMXBXQ6x3hhb1od7GdIiRcjQ0GebmAanDNqPonkpuCfnFjRspa10/AoMu1nAqFeyFpKzmlM26F7YzoVyyCrAjrxdnCi7ZJOnN8zarpg7HI98FUAF3qH9hx0wjNvpvnyH4MG7i7bbMsynRZOGl2Dy1RB4fetEzHrfL8hgTBzBJSm7iffzSnFRdZTLXWEC4CbHtatjD1WShXzUZyVjFZbIEtL2QagNLlzUwmx0in71Ck86Cu0Uxi+SGyUTEf6ku5JBpKU6ykBgMyyhP32VK/oXgQhIpCKlQEHQu+tfrwD3tsMsdWq2W4/kBVBgsbzXtWk/j1z1uYcGbIBn6bcc3J8bzX1/Mlrf+YH4qyCqSmxUG2fXOi6fxfQPu4YXAPm1KwpDJZp1mfUlBLlFPAVP4fT6DYIFHnb1F97FO9T+tqp8U4A2POnI7oV4Eit0JNjVLBFxqTwgrs23NX8mncqWA9J4uk3X20K296QYJJJ6vgWgfnoLKU6twHtxtLCwD6HabxGiXgFUbcKBDcPgreZnHEHKF6f+GQpxsKtMpuWdeieQTVvEkLU1AFqtOnwU0uKLOTWLzsAa6+yrR/ncEOK+ENg4YPRKlkkROs6I3i+pJDXBmT8zmT/koSzS1t8x63vb6EIwOxAxbh11pgmGX0enfxAbdIHDGW53HLh8rAYzDNkjaXKTrDkSzM6UF8GpSLiFLLSWESSp7tZQ9SJguCZDjGmqsybBcwfxhcnFN6P7sU7nih0brjoz/9FsmJ9W9k82XbF4J48KgAVDv4wHXi3Et6xyvu5Eog/ukvWSln9bKe0495TgjlHegwyXassZ7T02a61xc8aNK93B8xsphKpsRVVIpB8YkMSlkZW5NKMFtTgdc7tsZExGSBtxkhKZ8pl3hkfV9wGyIwGhH2RLWMKH3Q2KL/98Ix1ryMwb1a93CB7ofKK9yN9BEOoosUT8xdKb1Oc2LrHIDoz0vVuLKAAXAV+7LOIBFI1Wvuqvn2paE2HkPUIuSzYoxJTAjBgkqhkiG9w0BCRUxFgQUrZwSc8AuT/IZHQxqpGu0Gei+Sh0wMTAhMAkGBSsOAwIaBQAEFMfc0xTPtXcfJq5kzSf+8Nw/Ng0TBAgXJOdR411R6wICCAA=";

        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly RemoteCertificateValidationCallback previousValidation = ServicePointManager.ServerCertificateValidationCallback;

        /// <summary>The portal URL as a settings list holds it: http, which the generators turn into https.</summary>
        public readonly string Url;

        /// <summary>Each request's method, path and query, and its body on the next line.</summary>
        public readonly List<string> Requests = new List<string>();

        public LocalPortal(int status, string body)
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(Certificate), "");
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.Subject == certificate.Subject;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    // A client that drops the connection ends only its own exchange.
                    try
                    {
                        using (client)
                        using (var tls = new SslStream(client.GetStream()))
                        {
                            tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                            string request = ReadRequest(tls);
                            lock (Requests) Requests.Add(request);
                            byte[] reply = Encoding.UTF8.GetBytes(body);
                            byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} Error\r\nContent-Type: application/json\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, reply.Length));
                            tls.Write(head, 0, head.Length);
                            tls.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>"POST /path?query" and, on the next line, the body its Content-Length gives.</summary>
        static string ReadRequest(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The request ended inside its head.");
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            int length = 0;
            foreach (string line in lines)
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            var body = new byte[length];
            for (int read = 0; read < length; )
                read += stream.Read(body, read, length - read);
            string[] requestLine = lines[0].Split(' ');
            return requestLine[0] + " " + requestLine[1] + "\n" + Encoding.UTF8.GetString(body);
        }

        public void Dispose()
        {
            listener.Stop();
            ServicePointManager.ServerCertificateValidationCallback = previousValidation;
        }
    }
}
