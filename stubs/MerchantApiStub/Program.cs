// Stands in for the EvviRa merchant API: serves MerchantApiStubServer on http://127.0.0.1:PORT/ until killed.
using System;
using System.Globalization;
using System.Threading;

namespace EvviRa.MerchantApiStub;

internal static class Program
{
    private static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5080;
        var server = new MerchantApiStubServer();
        server.Start(port);
        Console.WriteLine("merchant API stand-in listening on http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
