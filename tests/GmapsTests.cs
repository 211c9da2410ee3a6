/*
 * Drives the Google Maps WMS plug-in through the host's command line and checks the printed view,
 * layers and entity order, along with the stub server process and its layer file. The constructor
 * opens a new drawing and puts the stub server's build folder into ACC_CTRL_VARS. Configure
 * assigns a coordinate system and answers GMCFG's prompts, which starts that server. Some tests
 * load layers straight into the current map before running the command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AcadHost;
using Autodesk.Gis.Map.Platform;
using gmapsWMS;
using Xunit;

namespace Tests
{
    public class GmapsTests
    {
        static readonly string AppDir = Path.GetDirectoryName(typeof(GmapsTests).Assembly.Location) + "/../../../../stubs/gmaps-wms/bin";
        static readonly string[] Configure = { "MAPCSASSIGN", "LL84", "GMCFG", "client", "channel", "k3y", "http://localhost" };

        public GmapsTests()
        {
            Host.Open();
            // AppDir is the tenth space-separated entry; setting it in every constructor also
            // restores it after the test that clears it.
            Environment.SetEnvironmentVariable("ACC_CTRL_VARS", "1 2 3 4 5 6 7 8 9 " + AppDir);
        }

        static string[] Script(params string[][] parts) { return parts.SelectMany(part => part).ToArray(); }

        static void LoadLayers()
        {
            // GetTempFileName creates a new empty file on each call; LoadLayer adds these two
            // layers as shown and appends a surface entity above whatever is already drawn.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "roadmap EPSG:4326", "satellite EPSG:4326" });
            AcMapMap.GetCurrentMap().LoadLayer(file);
        }

        [Fact]
        public void GmcfgStartsTheServerAndLoadsItsLayersBelowTheDrawing()
        {
            string output = Acad.Run(Script(new[] { "LINE" }, Configure, new[] { "REGEN", "GMCFG", "ZOOM", "2", "REGEN", "QUIT" }));
            // LoadLayer would leave all four layers shown, with the surface above the line, so all
            // of them off and the surface listed first is what GMCFG is expected to leave.
            Assert.Contains("Layers: roadmap off, satellite off, terrain off, hybrid off\nEntities: AcMapSurfaceEntity AcDbLine", output);
            Assert.Contains("Already configured", output);
            // The view starts at 100 x 160 and ZOOM divides both by the factor, so 50 x 80 would
            // appear if ZOOM 2 acted on the untouched starting view; the test expects it not to.
            Assert.DoesNotContain("View: 50 x 80", output);
        }

        [Fact]
        public void GmcfgRefusesWithoutKeyAppDirOrCoordinateSystem()
        {
            Assert.Contains("Coordinate system is not defined", Acad.Run("GMCFG", "client", "channel", "k3y", "http://localhost"));
            // Take(6) keeps MAPCSASSIGN, LL84, GMCFG, client, channel and k3y, and the empty line
            // answers the referer prompt.
            Assert.Contains("Key and referer should not be empty", Acad.Run(Configure.Take(6).Concat(new[] { "" }).ToArray()));
            // The variable is process-wide; the next test's constructor sets it again.
            Environment.SetEnvironmentVariable("ACC_CTRL_VARS", null);
            Assert.Contains("Environment variable ACC_CTRL_VARS not found", Acad.Run(Configure));
        }

        [Fact]
        public void GetCrsTurnsKnownCoordinateSystemsIntoEpsgCodes()
        {
            MethodInfo getCrs = typeof(GmapsWMS).GetMethod("GetCRS", BindingFlags.NonPublic | BindingFlags.Instance);
            var codes = new Dictionary<string, string>
            {
                { "WGS84.PseudoMercator", "EPSG:3857" }, { "LL84", "EPSG:4326" }, { "SIRGAS2000.UTM-21S", "EPSG:31981" }, { "GRSSA.LL", "EPSG:4170" }, { "UTM83-10", null }
            };
            foreach (var code in codes)
            {
                Acad.Run("MAPCSASSIGN", code.Key);
                // Each run leaves the code in the map of the still-active document, so LL84 is
                // stored as PROJCS["LL84"]; GetCRS is then called on a new instance, outside the
                // command line.
                Assert.Equal(code.Value, getCrs.Invoke(new GmapsWMS(), null));
            }
        }

        [Fact]
        public void GmapsShowsOneLayerOrNone()
        {
            LoadLayers();
            string output = Acad.Run("GMAPS", "Satellite", "REGEN", "GMAPS", "off", "REGEN", "GMAPS", "");
            // LoadLayer leaves both layers shown, so this line means GMAPS also hid roadmap and
            // matched Satellite to satellite regardless of case.
            Assert.Contains("Layers: roadmap off, satellite on\n", output);
            Assert.Contains("Layers: roadmap off, satellite off\n", output);
            Assert.Contains("Layer should not be empty", output);
        }

        [Fact]
        public void GmbottomMovesTheMapSurfaceBelowTheDrawing()
        {
            Acad.Run("LINE");
            LoadLayers();
            string output = Acad.Run("REGEN", "GMBOTTOM", "REGEN");
            // Singleline lets .* cross lines, so the order printed before GMBOTTOM must come ahead
            // of the order printed after it.
            Assert.Matches(new Regex("Entities: AcDbLine AcMapSurfaceEntity\n.*Entities: AcMapSurfaceEntity AcDbLine\n", RegexOptions.Singleline), output);
        }

        [Fact]
        public void GmrestoreMakesTheSavedViewCurrent()
        {
            string output = Acad.Run(Script(Configure, new[] { "ZOOM", "2", "ZOOM", "4", "REGEN", "GMRESTORE", "QUIT" }));
            // From 100 x 160, ZOOM 2 then 4 would give 12.5 x 20, while ZOOM 4 alone gives 25 x
            // 40; the test expects 25 x 40 before GMRESTORE and the starting 100 x 160 after it.
            Assert.Matches(new Regex("View: 25 x 40\n.*View: 100 x 160\n", RegexOptions.Singleline), output);
        }

        [Fact]
        public void QuitStopsTheServerAndDeletesTheLayerFile()
        {
            Assert.Contains("Layers: roadmap off, satellite off", Acad.Run(Script(Configure, new[] { "REGEN", "QUIT" })));
            Assert.False(File.Exists(Path.GetTempPath() + "gmaps.layer"));
            // The stub server sleeps forever, so it must have been stopped; every /proc entry's
            // cmdline is checked for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => !Directory.GetDirectories("/proc").Any(dir => Running(dir, "gmaps.exe")), 5000));
        }

        static bool Running(string process, string program)
        {
            try
            {
                return File.ReadAllText(process + "/cmdline").Contains(program);
            }
            catch (IOException)
            {
                // Entries that are not processes have no cmdline, and a process may exit between
                // the listing and the read; either throws an IOException and counts as not
                // running.
                return false;
            }
        }
    }
}
