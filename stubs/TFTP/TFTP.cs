// Stand-in for the operating system's TFTP.exe: "TFTP HOST put FILE" sends FILE in netascii mode
// (the command gives no -i) by handing the transfer on to curl, which speaks TFTP. It exits 0
// when the transfer succeeded and 1 otherwise.
using System;
using System.Diagnostics;
using System.IO;

namespace TftpStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3 || !args[1].Equals("put", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: TFTP HOST put FILE");
                return 1;
            }
            string host = args[0], file = args[2];
            ProcessStartInfo curl = new ProcessStartInfo("curl");
            curl.UseShellExecute = false;
            curl.Arguments = "-sS --connect-timeout 5 -T \"" + file + "\" \"tftp://" + host + "/"
                + Uri.EscapeDataString(Path.GetFileName(file)) + ";mode=netascii\"";
            using (Process process = Process.Start(curl))
            {
                process.WaitForExit();
                return process.ExitCode == 0 ? 0 : 1;
            }
        }
    }
}
