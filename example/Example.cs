/*
 * Runs a VSE script from the command line. It parses an optional --tls flag, a host and a script
 * name, and passes any further arguments as parameters. It then executes the script, prints output
 * lines until GetOutput returns null, and calls Done.
 */
using System;
using System.Net.Security;
using System.Security.Authentication;
using IBM.VSE.Script.VSEScriptClient;

namespace Example
{
  public class Example
  {
    public static void Main(string[] args)
    {
      // first is 1 only when --tls is the very first argument, which shifts host and script one
      // place right.
      int first = args.Length > 0 && args[0] == "--tls" ? 1 : 0;
      if (args.Length - first < 2)
      {
        Console.WriteLine("usage: dotnet run --project example -- [--tls] host[:port] script [parameter ...]");
        return;
      }
      string host = args[first];
      string script = args[first + 1];
      VSEScriptClient client;
      if (first == 1)
      {
        int colon = host.LastIndexOf(':');
        // Strips a trailing port and the square brackets, so "[::1]:4711" gives "::1" and
        // "localhost" stays as it is, because only a colon right of "]" starts a port.
        string targetHost = (colon > host.IndexOf(']') ? host.Substring(0, colon) : host).Trim('[', ']');
        client = new VSEScriptClient(host, script,
                                     (sender, certificate, chain, errors) =>
                                     {
                                       Console.WriteLine(certificate.Subject);
                                       return errors == SslPolicyErrors.None;
                                     },
                                     null, EncryptionPolicy.RequireEncryption, targetHost, null, SslProtocols.None, false);
      }
      else
      {
        client = new VSEScriptClient(host, script);
      }
      for (int i = first + 2; i < args.Length; i++)
      {
        client.AddParameter(args[i]);
      }
      client.Execute();
      for (string line = client.GetOutput(); line != null; line = client.GetOutput())
      {
        Console.WriteLine(line);
      }
      client.Done();
    }
  }
}
