/*
 * Tests the client against the echo server, started in-process on a free loopback port. Run adds
 * parameters A and B, executes, collects output until null and calls Done, so the script name and
 * parameters come back in order. The tests cover plain and bracketed addresses, TLS, and the call
 * order the client enforces.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IBM.VSE.Script.VSEScriptClient;
using Stubs;
using Xunit;

namespace Tests
{
  public class VSEScriptClientTests
  {
    private static int Start(X509Certificate2 certificate)
    {
      // Port 0 lets the system pick a free port, which is read back from the bound endpoint after
      // Start.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // Serve loops forever, so it runs on a background task and the listener is never stopped.
      Task.Run(() => VSEScriptServer.Serve(listener, certificate));
      return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static List<string> Run(VSEScriptClient client)
    {
      client.AddParameter("A");
      client.AddParameter("B");
      client.Execute();
      List<string> output = new List<string>();
      for (string line = client.GetOutput(); line != null; line = client.GetOutput())
      {
        output.Add(line);
      }
      client.Done();
      return output;
    }

    [Theory]
    [InlineData("localhost:{0}")]
    [InlineData("[127.0.0.1]:{0}")]
    public void RunsScriptOverTcp(string host)
    {
      VSEScriptClient client = new VSEScriptClient(string.Format(host, Start(null)), "LISTPOW");
      Assert.Equal(new[] { "LISTPOW", "A", "B" }, Run(client));
    }

    [Fact]
    public void RunsScriptOverTls()
    {
      int port = Start(VSEScriptServer.MakeCertificate());
      VSEScriptClient client = new VSEScriptClient("localhost:" + port, "LISTPOW",
                                                   (sender, certificate, chain, errors) => certificate.Subject == "CN=localhost",
                                                   null, EncryptionPolicy.RequireEncryption, "localhost", null, SslProtocols.None, false);
      Assert.Equal(new[] { "LISTPOW", "A", "B" }, Run(client));
      // The example's callback rejects this self-signed certificate because it carries policy
      // errors, so Main throws instead of printing output.
      Assert.Throws<AuthenticationException>(() => Example.Example.Main(new[] { "--tls", "localhost:" + port, "LISTPOW" }));
    }

    [Fact]
    public void RefusesMistakes()
    {
      VSEScriptClient client = new VSEScriptClient("localhost:" + Start(null), "LISTPOW");
      Assert.Throws<ArgumentException>(() => client.AddParameter(""));
      // Output can't be read before Execute, and after Execute parameters can't be added nor
      // Execute repeated; after Done the client reports that no connection exists.
      Assert.Throws<InvalidOperationException>(() => client.GetOutput());
      client.Execute();
      Assert.Throws<InvalidOperationException>(() => client.AddParameter("A"));
      Assert.Throws<InvalidOperationException>(() => client.Execute());
      client.Done();
      Assert.Equal("no connection exists", Assert.Throws<ArgumentException>(() => client.AddParameter("A")).Message);
      Assert.Throws<ArgumentException>(() => new VSEScriptClient("[127.0.0.1", "LISTPOW"));
    }
  }
}
