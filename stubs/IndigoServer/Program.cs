/*
 * Stands in for an INDIGO server on this machine: serves one simulated CCD over the INDIGO JSON
 * protocol on localhost, announced by multicast DNS. Usage: IndigoServer [port] (default 7624);
 * Enter stops it.
 */
using System;

namespace IndigoServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7624;
            using (var server = new IndigoServerStandIn())
            {
                port = server.Start(port);
                server.Announce();
                Console.WriteLine($"INDIGO server stand-in on 127.0.0.1:{port}, device '{IndigoServerStandIn.DeviceName}'");
                Console.ReadLine();
            }
        }
    }
}
