/*
 * Stand-in for the central coupon service: the console entry point. Serves the routes of
 * CouponServer on the given prefix with the campaigns of the given JSON file, until Ctrl+C or
 * until it is killed.
 */
using System;
using System.IO;
using System.Threading;

namespace CouponService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CouponService.exe <prefix, e.g. http://localhost:5080/> <campaigns.json>");
                return 2;
            }

            var stop = new ManualResetEventSlim();
            using (var server = new CouponServer(args[0], File.ReadAllText(args[1])))
            {
                server.Start();
                Console.WriteLine($"Coupon service stand-in listening on {server.BaseAddress}; Ctrl+C stops it.");
                Console.CancelKeyPress += (_, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }

            return 0;
        }
    }
}
