// Stand-in for the product's web API: the console entry point.
//   LorleVan.WebApiStandIn.exe --port 5080 --email a@b.c --password secret
//       [--name "Full Name"] [--organization id] [--token-minutes 60] [--min-client-version 1.2.0.0]
//       [--current-version 1.0.0.0] [--mfa-code 123456]
// The client finds it through LORLEVAN_API_BASE_URL (default http://127.0.0.1:5080/).
using System;
using System.Globalization;
using System.Threading;

namespace LorleVan.WebApiStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string email = Arg(args, "--email"), password = Arg(args, "--password");
            if (email == null || password == null)
            {
                Console.Error.WriteLine("usage: LorleVan.WebApiStandIn --port 5080 --email a@b.c --password secret [--name N] [--organization ID]"
                    + " [--token-minutes M] [--min-client-version V] [--current-version V] [--mfa-code C]");
                return 2;
            }
            var server = new WebApiServer(int.Parse(Arg(args, "--port") ?? "5080", CultureInfo.InvariantCulture), email, password, Arg(args, "--name"), Arg(args, "--organization"))
            {
                MinimumClientVersion = Arg(args, "--min-client-version"),
                MfaCode = Arg(args, "--mfa-code")
            };
            if (Arg(args, "--token-minutes") is string minutes) server.AccessTokenLifetime = TimeSpan.FromMinutes(double.Parse(minutes, CultureInfo.InvariantCulture));
            if (Arg(args, "--current-version") is string version) server.CurrentVersion = version;
            server.Start();
            Console.WriteLine("Web API stand-in listening on " + server.BaseUrl + " for " + server.Email + (Console.IsInputRedirected ? "" : "; press Enter to stop."));
            if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
            Console.ReadLine();
            server.Stop();
            return 0;
        }

        private static string Arg(string[] args, string name)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
