/*
 * Reads the server address, mask and pool bounds from four arguments and sets up log4net's console
 * logging. It then starts a DhcpServer with one-hour leases and prints each assignment and each
 * handling error as the server's events fire. After Enter it stops the server and lists the leases
 * still active.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;
using log4net.Config;
using WinDHCP.Library;

namespace WinDHCP.Example
{
    /// <summary>
    /// Serves DHCP until Enter is pressed, then prints the active assignments.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // IPAddress.Parse below throws FormatException on a malformed argument, before any
            // socket is opened.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Example SERVER-ADDRESS SUBNET-MASK FIRST-ADDRESS LAST-ADDRESS");
                return;
            }
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            DhcpServer server = new DhcpServer();
            // Both handlers run on the server's listening thread, so their output can interleave
            // with anything the main thread writes.
            server.AddressAssigned += (mac, ip) => Console.WriteLine("Assigned {0} to {1}", ip, mac);
            server.DhcpExceptionOccured += exception => Console.WriteLine("Exception: {0}", exception.Message);
            server.Start(new DhcpServerSettings { ServerAddress = IPAddress.Parse(args[0]), SubnetMask = IPAddress.Parse(args[1]),
                    StartAddress = IPAddress.Parse(args[2]), EndAddress = IPAddress.Parse(args[3]), LeaseTime = TimeSpan.FromHours(1) });
            Console.ReadLine();
            // Stop closes the socket and waits for the listening thread, so no event can fire
            // during the listing below.
            server.Stop();
            // Expired leases are dropped before the snapshot, so only unexpired ones print, as
            // address then hardware address.
            foreach (var assignment in server.GetActiveIPAssignments())
            {
                Console.WriteLine("{0} {1}", assignment.Key, assignment.Value);
            }
        }
    }
}
