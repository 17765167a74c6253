using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace LorleVan.Tests
{
    static class TestEnvironment
    {
        // LocalAppData and the user settings resolve through these on Mono: every test of the run shares
        // one fresh folder, so the user's own models, audit database and settings stay out of the tests.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            var root = Path.Combine(Path.GetTempPath(), "lorlevan-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            // The client's API address setting points at a free local port, where the tests start the
            // web-API stand-in, so runs side by side don't meet on one port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("LORLEVAN_API_BASE_URL", $"http://127.0.0.1:{port}/");
        }
    }
}
