/*
 * Runs the GAT palette commands on a new drawing for each test and checks what the host prints:
 * palette loads with their URLs, palette sets shown or hidden, and messages. OpenObject feeds
 * OPENOBJECTCMD sixteen answers, and the expected URLs are built from those answers. Nothing
 * listens on port 1, so each GET fails, and the assertions match only up to the " :" that comes
 * before the error text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AcadHost;
using Xunit;

namespace Tests
{
    // No server listens on localhost:1: a palette's failed GET still prints its URL
    public class GatTests
    {
        const string Adapter = "http://localhost:1/gat/adapter?action=";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts on a new active document
        /// with the list of palette sets cleared.
        /// </summary>
        public GatTests() { Host.Open(); }

        static string[] OpenObject(string objId, string domain, string authorization, params string[] then)
        {
            // Traced into the expected URL: http, localhost, 1 and gat make the adapter base, Left
            // names the palette set, and the other answers fill objId, featureType, planGIS,
            // domain, user, database, language, colorTheme, appId and appName; app1 appears in no
            // expected URL.
            string[] parameters = { objId, "pipe", "app1", "plan", domain, "ana", "db", "pt", "localhost", "1", "http", "gat", "Left", "dark", authorization, "Mapa" };
            return new[] { "OPENOBJECTCMD" }.Concat(parameters).Concat(then).ToArray();
        }

        [Fact]
        public void OpenObjectShowsTheGatPageOfEachObject()
        {
            string output = Acad.Run(OpenObject("101", "dom", "auth9").Concat(OpenObject("102", "", "auth9")).ToArray());
            Assert.Contains("Palette Left loaded " + Adapter + "openGAT&objId=101&featureType=pipe&planGIS=plan&domain=dom&user=ana&database=db&language=pt&colorTheme=dark&appId=auth9&appName=Mapa :", output);
            // The second open has an empty domain: the message is expected, yet its URL is still
            // loaded with domain= left empty.
            Assert.Contains("Param is null or is empty", output);
            Assert.Contains(Adapter + "openGAT&objId=102&featureType=pipe&planGIS=plan&domain=&user=ana", output);
            // The setter prints "shown" only when Visible changes, so one match means the second
            // open neither showed Left again nor showed another set named Left.
            Assert.Single(Regex.Matches(output, "PaletteSet Left shown"));
        }

        [Fact]
        public void OpenUrlShowsThePageInASetNamedByTheLabel()
        {
            // The user clicks OK on the error dialog
            Timer ok = new Timer { Interval = 100, Enabled = true };
            // A Windows Forms timer ticks only while a message loop runs, so it fires while the
            // dialog is up and closes every open form.
            ok.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            string output = Acad.Run("OPENOBJECTURLCMD", "", "Obj 7", "OPENOBJECTURLCMD", "http://localhost:1/page", "Obj 7");
            ok.Dispose();
            // The error text for the empty URL is expected right after the word openDockableGAT,
            // with no separator.
            Assert.Contains("openDockableGATInvalid URI: The URI is empty.", output);
            Assert.Contains("Palette Obj 7 loaded http://localhost:1/page :", output);
            Assert.Contains("PaletteSet Obj 7 shown", output);
        }

        [Fact]
        public void ClosingWithXTellsTheGatServer()
        {
            string output = Acad.Run(OpenObject("101", "dom", "auth9", "PSCLOSE"));
            // Close prints "hidden" and then raises StateChanged, so the closeGAT GET is expected
            // as the very next output, through a palette with an empty name.
            Assert.Contains("PaletteSet Left hidden\nPalette  loaded " + Adapter + "closeGAT&appId=auth9 :", output);
        }

        [Fact]
        public void ClosingWithXSendsTheLastAppIdAndNothingWithoutTheOpenData()
        {
            Assert.Contains(Adapter + "closeGAT&appId=newid :", Acad.Run(OpenObject("101", "dom", "auth9", "SETAPPIDTOPS", "newid", "PSCLOSE")));
            string[] openUrl = { "OPENOBJECTURLCMD", "http://localhost:1/page", "Obj", "PSCLOSE" };
            // Three PSCLOSEs but only one closeGAT: the sets opened by URL alone, before and after
            // the object, send none. Both runs share one drawing, since only the constructor calls
            // Host.Open.
            string output = Acad.Run(openUrl.Concat(OpenObject("101", "dom", "auth9", "PSCLOSE")).Concat(openUrl).ToArray());
            Assert.Single(Regex.Matches(output, "closeGAT"));
        }

        [Fact]
        public void CloseDockableGatHidesTheSetAndTheNextOpenShowsANewOne()
        {
            string output = Acad.Run(OpenObject("101", "dom", "auth9", "CLOSEDOCKABLEGATCMD").Concat(OpenObject("102", "dom", "auth9")).ToArray());
            Assert.Contains("PaletteSet Left hidden", output);
            Assert.Equal(2, Regex.Matches(output, "PaletteSet Left shown").Count);
            // PaletteSet raises StateChanged only in Close, which PSCLOSE calls, so hiding the set
            // through the command is expected to send no closeGAT.
            Assert.DoesNotContain("closeGAT", output);
        }
    }
}
