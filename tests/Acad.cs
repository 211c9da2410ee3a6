using System.IO;
using AcadHost;
using dockableGAT;
using gmapsWMS;

namespace Tests
{
    static class Acad
    {
        // Runs the command line on the open drawing with both plug-ins loaded, as the README's start command does
        public static string Run(params string[] lines)
        {
            StringWriter output = new StringWriter();
            string[] plugins = { typeof(CSgAcDockableGAT).Assembly.Location, typeof(GmapsWMS).Assembly.Location };
            // Each entry is one typed line, and "" answers a prompt with nothing. The end of input
            // ends the loop as QUIT does. Host.Open must have run first.
            Host.Run(plugins, new StringReader(string.Join("\n", lines)), output);
            return output.ToString();
        }
    }
}
