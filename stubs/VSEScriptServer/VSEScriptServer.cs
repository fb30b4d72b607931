// Stand-in for IBM's VSE Script Server, which runs VSE scripts against a z/VSE system and can't be had here.
// Its whole "script": it reads the script's name and the parameter lines up to the first empty line,
// answers each of them back as one line, in the order received, and closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs
{
  public class VSEScriptServer
  {
    public static void Main(string[] args)
    {
      X509Certificate2 certificate = Array.IndexOf(args, "--tls") >= 0 ? MakeCertificate() : null;
      if (certificate != null)
      {
        File.WriteAllText("localhost.pem", certificate.ExportCertificatePem());
      }
      int port = args.Length > 0 && args[0] != "--tls" ? Convert.ToInt32(args[0]) : 4711;
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Serve(listener, certificate);
    }

    public static X509Certificate2 MakeCertificate()
    {
      CertificateRequest request = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256);
      return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    public static void Serve(TcpListener listener, X509Certificate2 certificate)
    {
      while (true)
      {
        using TcpClient client = listener.AcceptTcpClient();
        Stream stream = client.GetStream();
        if (certificate != null)
        {
          SslStream ssl = new SslStream(stream);
          ssl.AuthenticateAsServer(certificate);
          stream = ssl;
        }
        StreamReader rdr = new StreamReader(stream);
        StreamWriter wrt = new StreamWriter(stream);
        for (string line = rdr.ReadLine(); !string.IsNullOrEmpty(line); line = rdr.ReadLine())
        {
          wrt.WriteLine(line);
        }
        wrt.Flush();
        stream.Close();
      }
    }
  }
}
