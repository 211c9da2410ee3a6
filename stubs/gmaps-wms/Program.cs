// Stand-in for gmaps-wms (gmaps.exe), the local server that serves Google Maps as WMS: it takes what
// GmapsWMS.StartWMS passes, writes the layer file and says it runs, but serves no imagery.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace GmapsWms
{
    static class Program
    {
        // "<referer>/gmaps-wms" "<key>" "<layer file>" "<crs>"
        static void Main(string[] args)
        {
            if (args.Length < 4 || args[1] == "")
            {
                Console.WriteLine("Shutting down");
                return;
            }
            string[] mapTypes = { "roadmap", "satellite", "terrain", "hybrid" };
            File.WriteAllLines(args[2], mapTypes.Select(type => type + " " + args[3]));
            Console.WriteLine("Local server running for " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
