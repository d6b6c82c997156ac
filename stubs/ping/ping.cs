// Stand-in for the operating system's ping.exe: "ping -n COUNT HOST" sends COUNT echo requests
// and exits 0 when any reply came, 1 when none came or the host name does not resolve.
using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace PingStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int count = 4;
            string host = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-n" && i + 1 < args.Length)
                    count = int.Parse(args[++i]);
                else
                    host = args[i];
            }
            if (host == null)
            {
                Console.Error.WriteLine("usage: ping -n COUNT HOST");
                return 1;
            }

            bool replied = false;
            using (Ping ping = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                        Thread.Sleep(1000); // one request a second
                    try
                    {
                        PingReply reply = ping.Send(host, 1000);
                        Console.WriteLine("Reply from {0}: {1}", host, reply.Status);
                        replied |= reply.Status == IPStatus.Success;
                    }
                    catch (PingException ex)
                    {
                        Console.WriteLine("Ping request could not find host {0}. {1}", host, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                        return 1;
                    }
                }
            }
            return replied ? 0 : 1;
        }
    }
}
