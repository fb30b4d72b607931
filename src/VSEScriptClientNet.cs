/*
 * Runs a named script on a remote host over TCP, optionally inside TLS, and returns its output
 * line by line. A constructor connects, writes the script name as the first line and moves the
 * client to the parameter state. AddParameter writes one line per parameter, Execute ends the list
 * and sends everything, and GetOutput reads lines until the server ends the stream. The status
 * field enforces that order, and Done closes every resource.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace IBM.VSE.Script.VSEScriptClient
{
  public class VSEScriptClient
  {
    /// <summary>
    /// Status moves from INIT to PARAMS in a constructor, then to EXECUTE in Execute, then to
    /// FINISHED at end of output or in Done.
    /// </summary>
    private static int STATUS_INIT = 1;
    private static int STATUS_PARAMS = 2;
    private static int STATUS_EXECUTE = 3;
    private static int STATUS_FINISHED = 4;
    
    private TcpClient client;
    private Stream stream;
    private StreamWriter wrt;
    private StreamReader rdr;
    private int status = STATUS_INIT;

    public VSEScriptClient(string host, string script) 
    {
      Connect(host, script);
      rdr = new StreamReader(stream);
      wrt = new StreamWriter(stream);
      wrt.WriteLine(script);
      status = STATUS_PARAMS;  
    }

    public VSEScriptClient(string host, string script,
                           RemoteCertificateValidationCallback userCertificateValidationCallback,
                           LocalCertificateSelectionCallback userCertificateSelectionCallback,
                           EncryptionPolicy encryptionPolicy,
                           string targetHost,  X509CertificateCollection clientCertificates,
                           SslProtocols enabledSslProtocols, bool checkCertificateRevocation) 
    {
      Connect(host, script);

      // Passing true leaves the network stream open when the SslStream closes, so Done closes it
      // separately through client.Close.
      SslStream ssl = new SslStream(stream, true, userCertificateValidationCallback,
	      	      	      	    userCertificateSelectionCallback, encryptionPolicy);
      ssl.AuthenticateAsClient(targetHost, clientCertificates,
			       enabledSslProtocols, checkCertificateRevocation);
      // Replacing stream makes the reader and writer created next go through TLS.
      stream = ssl;

      rdr = new StreamReader(stream);
      wrt = new StreamWriter(stream);
      wrt.WriteLine(script);
      status = STATUS_PARAMS;  
    }

    /// <summary>
    /// Accepts "[::1]:5000" as server "::1" on port 5000, "myhost:7000" as "myhost" on 7000, and a
    /// bare name on port 4711. A non-numeric port makes Convert.ToInt32 throw.
    /// </summary>
    protected void Connect(string host, string script) 
    {
      string server = host;
      int port = 4711;
      client = null;

      if (host.StartsWith("[")) 
      {
        int closingBracket = host.IndexOf("]");
        if (closingBracket < 0)
        {
          throw new ArgumentException("Missing closing square bracket", host);
        }
        server = host.Substring(1, closingBracket - 1);
        if (host.Length > closingBracket + 1 && host[closingBracket + 1] == ':')
        {
          string portspec = host.Substring(closingBracket + 2);
          port = Convert.ToInt32(portspec);
        }
      } 
      else
      {
        int colon = host.IndexOf(':');
        // A colon at index 0 is not treated as a separator, so the whole string stays the server
        // name.
        if (colon > 0)
        {
          server = host.Substring(0, colon);
          string portspec = host.Substring(colon + 1);
          port = Convert.ToInt32(portspec);
        }
      }
      
      client = new TcpClient(server, port);
      stream = client.GetStream();
    }

    public void AddParameter(string param) 
    {
      if (client == null || stream == null || rdr == null || wrt == null)
      {
        throw new ArgumentException("no connection exists");
      }
      if (param == null || param.Length == 0)
      {
        // Empty parameters are rejected because Execute sends an empty line to end the parameter
        // list.
        throw new ArgumentException("Empty parameter specified", param);
      }
      if (status != STATUS_PARAMS)
      {
        throw new InvalidOperationException("no parameters can be added in the current state");
      }
      // The writer buffers, so nothing reaches the server until Execute flushes.
      wrt.WriteLine(param);
    }

    public void Execute() 
    {
      if (client == null || stream == null || rdr == null || wrt == null)
      {
        throw new ArgumentException("no connection exists");
      }
      if (status != STATUS_PARAMS)
      {
        throw new InvalidOperationException("script can not be executed in the current state");
      }
      wrt.WriteLine();
      wrt.Flush();
      status = STATUS_EXECUTE;

    }

    public string GetOutput() 
    {
      if (client == null || stream == null || rdr == null || wrt == null)
      {
        throw new ArgumentException("no connection exists");
      }
      if (status != STATUS_EXECUTE) {
        throw new InvalidOperationException("output can not be retieved in the current state");
      }
      // ReadLine returns null at end of stream; any later call then throws because the status is
      // FINISHED.
      string output = rdr.ReadLine();
      if (output == null) 
      {
        status = STATUS_FINISHED;
      }
      return output;
    }

    /// <summary>
    /// Can be called in any state and more than once; the nulled fields make later calls throw "no
    /// connection exists".
    /// </summary>
    public void Done() 
    {
      if (wrt != null) {
        wrt.Close();
      }
      wrt = null;

      if (rdr != null) {
        rdr.Close();
      }
      rdr = null;

      if (stream != null) {
        stream.Close();
      }
      stream = null;

      if (client != null) {
        client.Close();
      }
      client = null;
      
      status = STATUS_FINISHED;
    }
  }
}
