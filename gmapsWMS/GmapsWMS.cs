/*
 * Runs an external helper process that serves map imagery over WMS and loads the layer file it
 * uses into the current AutoCAD Map 3D map. GMCFG prompts for its inputs and finds the helper's
 * folder and the map's EPSG code. It then launches the helper and blocks until the output handler,
 * running on another thread, sets the shared started or failed flag. On success it saves the view,
 * loads the layer, pushes MapSurface entities to the bottom of the draw order and hides every
 * layer not named "off". It then waits for the first ZOOM to finish and replays GMRESTORE. GMAPS
 * shows one layer by name, and quitting AutoCAD kills a running helper.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Gis.Map.Platform;
using OSGeo.MapGuide;
using System.IO;
using System.Windows.Forms;

namespace gmapsWMS
{
    public partial class GmapsWMS : IExtensionApplication
    {
        /// <summary>
        /// The same temp path is passed to the helper as an argument and then loaded by LoadLayer,
        /// which ties the two together; BeginQuit deletes it.
        /// </summary>
        string LAYER_FILE = Path.GetTempPath() + "gmaps.layer";
        private Process process;
        /// <summary>
        /// Both flags are set only by ProcessOutputHandler and polled by StartWMS; every place that
        /// clears process also resets both, so a later start begins from a clean state.
        /// </summary>
        private bool started = false, failed = false;
        /// <summary>
        /// Collects the helper's lines printed before it reports start or failure, shown to the
        /// user if the start fails.
        /// </summary>
        private StringBuilder output = new StringBuilder();

        public GmapsWMS()
        {
            // Subscribed in the constructor so the helper cannot outlive the AutoCAD session.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.BeginQuit += new BeginQuitEventHandler(BeginQuit);
        }

        void BeginQuit(object sender, BeginQuitEventArgs e)
        {
            // Cleanup runs only while the helper is still alive; if it has already exited, the
            // layer file is left in place.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process = null;
                started = false;
                failed = false;
                File.Delete(LAYER_FILE);
            }
        }

        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        [CommandMethod("GMCFG")]
        public void GmapsConfig()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;       

            // A non-null process means a helper is running, so GMCFG configures once per session
            // unless StartWMS fails and resets process to null.
            if (process == null)
            {
                try
                {
                    string clientId = GetParameter("ClientId");
                    string channel = GetParameter("Channel");
                    string key = GetParameter("Key");
                    string referer = GetParameter("Referer");
                    string appDir = GetAppDir();
                    string crs = GetCRS();

                    // GetParameter returns an empty string when a prompt is cancelled, so
                    // cancelling at the Key or Referer prompt ends here.
                    if (key == "" || referer == "")
                        ed.WriteMessage("\nKey and referer should not be empty");
                    else if (appDir == null)
                        ed.WriteMessage("\nEnvironment variable ACC_CTRL_VARS not found");
                    else if (crs == null) 
                        ed.WriteMessage("\nCoordinate system is not defined");
                    else if (StartWMS(referer, key, appDir, crs))
                    {
                        // The view saved under "gmaps" is the one GMRESTORE returns to after the
                        // first ZOOM.
                        SaveCurrentView();
                        LoadLayer();
                        MoveMapSurfaceEntitiesToBottom();
                        SetVisible("off");
                        // The handler is attached only to the active document and detaches itself
                        // on the first ZOOM, so the restore happens once.
                        doc.CommandEnded += new CommandEventHandler(CommandHandler);
                    }
                }
                catch (System.Exception exc)
                {
                    MessageBox.Show(exc.Message);
                }
            }
            else
            {
                ed.WriteMessage("\nAlready configured");
            }
        }

        void CommandHandler(object sender, CommandEventArgs e)
        {
            // GlobalCommandName is the untranslated command name, so the check does not depend on
            // the interface language.
            if (e.GlobalCommandName == "ZOOM")
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc.CommandEnded -= CommandHandler;
                // The command is queued to run after the current one ends, and the trailing space
                // acts as Enter to submit it.
                doc.SendStringToExecute("GMRESTORE ", true, false, true);
            }
        }

        void LoadLayer()
        {
            AcMapMap.GetCurrentMap().LoadLayer(LAYER_FILE);
        }

        [CommandMethod("GMBOTTOM")]
        public void GmapsBottom()
        {
            MoveMapSurfaceEntitiesToBottom();
        }

        void MoveMapSurfaceEntitiesToBottom()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction ts = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = ts.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                ObjectIdCollection ids = new ObjectIdCollection();
                foreach (ObjectId id in btr)
                {
                    // Entities are matched by the runtime class name containing "MapSurface",
                    // whatever their layer.
                    if (id.ObjectClass.Name.Contains("MapSurface"))
                    {
                        ids.Add(id);
                    }
                }
                DrawOrderTable dot = ts.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                dot.MoveToBottom(ids);
                ts.Commit();
            }
        }

        void SaveCurrentView()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Transaction ts = db.TransactionManager.StartTransaction())
            using (ViewTableRecord view = ed.GetCurrentView())
            {
                ViewTable vt = ts.GetObject(db.ViewTableId, OpenMode.ForRead) as ViewTable;
                ViewTableRecord vtr;
                // An existing "gmaps" record is overwritten rather than added again, because the
                // view table cannot hold two records with one name.
                if (vt.Has("gmaps"))
                {
                    vtr = ts.GetObject(vt["gmaps"], OpenMode.ForWrite) as ViewTableRecord;
                }
                else
                {
                    // The table was opened for read, so it must be upgraded before a record can be
                    // added.
                    vt.UpgradeOpen();
                    vtr = new ViewTableRecord();
                    vt.Add(vtr);
                    ts.AddNewlyCreatedDBObject(vtr, true);
                }
                vtr.CopyFrom(view);
                // The name is set after the copy so the record keeps the "gmaps" name.
                vtr.Name = "gmaps";
                ts.Commit();
            }
        }

        [CommandMethod("GMRESTORE")]
        public void GmapsRestore()
        {
            RestoreView();
        }

        void RestoreView()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Transaction ts = db.TransactionManager.StartTransaction())
            {
                ViewTable vt = ts.GetObject(db.ViewTableId, OpenMode.ForRead) as ViewTable;
                // If no view was saved, nothing is changed and only the screen refresh happens.
                if (vt.Has("gmaps"))
                {
                    ViewTableRecord vtr = ts.GetObject(vt["gmaps"], OpenMode.ForWrite) as ViewTableRecord;
                    ed.SetCurrentView(vtr);
                }
                ts.Commit();
            }
            ed.UpdateScreen();
        }

        string GetAppDir()
        {
            string acc_ctrl_vars = Environment.GetEnvironmentVariable("ACC_CTRL_VARS");
            if (acc_ctrl_vars != null)
            {
                // Splitting on single spaces means consecutive spaces yield empty tokens that
                // still count. For example "a b c d e f g h i j" gives "j", while a folder path
                // containing a space would be cut.
                string[] list = acc_ctrl_vars.Split(' ');
                if (list.Length >= 10)
                {
                    return list[9];
                }
            }
            return null;
        }

        string GetCRS()
        {
            // Only four coordinate system codes are mapped to EPSG codes; any other system, or a
            // map without one, returns null and GMCFG reports it.
            string mapSRS = AcMapMap.GetCurrentMap().GetMapSRS();
            if (!string.IsNullOrEmpty(mapSRS))
            {
                string cs = new MgCoordinateSystemFactory().ConvertWktToCoordinateSystemCode(mapSRS);
                if (cs != null)
                {
                    switch (cs)
                    {
                        case "WGS84.PseudoMercator":
                            return "EPSG:3857";

                        case "LL84":
                            return "EPSG:4326";

                        case "SIRGAS2000.UTM-21S":
                            return "EPSG:31981";

                        case "GRSSA.LL":
                            return "EPSG:4170";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Quotes a value by the Windows command-line rules, where backslashes are literal except
        /// before a quote. For example a\"b becomes "a\\\"b", and a null value becomes "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // A quote needs every preceding backslash doubled plus one more to escape the
                // quote itself.
                if (ch == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped. For
            // example C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        bool StartWMS(string referer, string key, string appDir, string crs)
        {
            if (process == null && appDir != null && referer != null && key != null)
            {
                string gmapsFullDir = appDir + "\\gmaps-wms";
                string gmapsExec = gmapsFullDir + "\\gmaps.exe";
                // The helper receives four positional arguments in this order: the referer with
                // "/gmaps-wms" appended, the key, the layer file path and the EPSG code.
                string arguments = QuoteArgument(referer + "/gmaps-wms") + " " + QuoteArgument(key) + " " + QuoteArgument(LAYER_FILE) + " " + QuoteArgument(crs);

                try
                {
                    process = new Process();
                    process.StartInfo.FileName = gmapsExec;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.WorkingDirectory = gmapsFullDir;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // Shell execution must be off for standard output to be redirected.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.OutputDataReceived += new DataReceivedEventHandler(ProcessOutputHandler);
                    process.Start();
                    // From here on, each output line is delivered to ProcessOutputHandler on
                    // another thread.
                    process.BeginOutputReadLine();
                    // Blocks the AutoCAD thread, checking every 100 ms. If the helper exits, the
                    // end of its output arrives as null data, which sets failed and ends the loop.
                    while (!started && !failed)
                    {
                        Thread.Sleep(100);
                    }
                    if (started)
                    {
                        return true;
                    }
                    else
                    {
                        MessageBox.Show(output.ToString());
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            // Every path other than success ends here: a running helper is killed and the state is
            // reset so GMCFG can be retried.
            if (process != null)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                started = false;
                failed = false;
                process = null;
            }
            return false;
        }

        void ProcessOutputHandler(object sendingProcess,
           DataReceivedEventArgs outLine)
        {
            string data = outLine.Data;
            // Null data marks the end of the stream, and an empty line is treated the same way, as
            // a failure.
            if (string.IsNullOrEmpty(data))
            {
                failed = true;
            }
            else if (
                data.StartsWith("Local server running")
                )
            {
                started = true;
            }
            else if (
                data.StartsWith("Shutting down")
            )
            {
                failed = true;
            }
            // Once either flag is set, asynchronous reading is cancelled so no further lines
            // arrive or are stored.
            if (!started && !failed)
            {
                output.Append(outLine.Data + "\n");
            }
            else
            {
                process.CancelOutputRead();
            }
        }

        [CommandMethod("GMAPS")]
        public void GmapsLayer()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;      
            string name = GetParameter("Layer");
            if (name != "")
            {
                SetVisible(name);
            }
            else
            {
                ed.WriteMessage("\nLayer should not be empty");
            }
        }

        void SetVisible(string layerName)
        {
            foreach (AcMapLayer layer in AcMapMap.GetCurrentMap().GetLayers())
            {
                // Only the requested name is lower-cased, so a layer matches only if its own name
                // is all lower case.
                if (layer.GetName() == layerName.ToLowerInvariant())
                {
                    layer.SetVisible(true);
                }
                else
                {
                    layer.SetVisible(false);
                }
            }
        }

        string GetParameter(string name)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;      
            // The result is an empty string on cancel, any prompt status other than OK, or an
            // AutoCAD exception (after a message box). With the default prompt options a space
            // also ends the input.
            string parameter = "";
            try
            {
                PromptResult res = ed.GetString("\n" + name + ": ");
                if (res.Status != PromptStatus.OK)
                {
                    parameter = "";
                }
                else
                {
                    parameter = res.StringResult;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return parameter;
        }

    }
    
}
