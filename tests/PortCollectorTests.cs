/*
 * Checks that the launcher's PortCollector tells a port held on the loopback address apart from
 * one held on every address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class PortCollectorTests
    {
        [Fact]
        public void TellsHeldPortsApartByTheAddressTheyListenOn()
        {
            // Port 0 lets the system pick free ports, read back from LocalEndpoint, so the test
            // does not depend on fixed ports being free.
            var loopback = new TcpListener(IPAddress.Loopback, 0);
            var any = new TcpListener(IPAddress.Any, 0);
            loopback.Start();
            any.Start();
            int onLoopback = ((IPEndPoint)loopback.LocalEndpoint).Port;
            int onAny = ((IPEndPoint)any.LocalEndpoint).Port;
            try
            {
                object collector = Launcher.New("PortCollector");
                // The loopback port counts for All and Localhost but not Any, and the port bound
                // to IPAddress.Any counts for All and Any but not Localhost.
                Assert.Equal(new[] { true, true, false }, Contains(collector, onLoopback, "All", "Localhost", "Any"));
                Assert.Equal(new[] { true, true, false }, Contains(collector, onAny, "All", "Any", "Localhost"));
            }
            finally
            {
                loopback.Stop();
                any.Stop();
            }
        }

        static bool[] Contains(object collector, int port, params string[] types)
        {
            // TargetType is an enum nested in PortCollector, so each name is parsed against it at
            // run time before ContainsPort is invoked by reflection.
            Type type = collector.GetType().GetNestedType("TargetType");
            return Array.ConvertAll(types, t => (bool)collector.GetType().GetMethod("ContainsPort")
                .Invoke(collector, new[] { port, Enum.Parse(type, t) }));
        }
    }
}
