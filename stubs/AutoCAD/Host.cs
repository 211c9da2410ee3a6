// Stand-in for the AutoCAD Map 3D program: it opens a drawing, loads the plug-ins as NETLOAD does
// and runs their commands, and a few of AutoCAD's own, from a command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace AcadHost
{
    public static class Host
    {
        internal static TextWriter Out = Console.Out;
        static TextReader input;
        static readonly Queue<string> pending = new Queue<string>();

        static void Main(string[] args)
        {
            Open();
            Run(args, Console.In, Console.Out);
        }

        // A new drawing, made the active document
        public static void Open()
        {
            PaletteSet.Sets.Clear();
            Application.DocumentManager.MdiActiveDocument = new Document();
        }

        // Loads the plug-ins into the active document and runs the command line until QUIT or the end of input
        public static void Run(string[] plugins, TextReader reader, TextWriter writer)
        {
            input = reader;
            Out = writer;
            pending.Clear();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            var commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                { "ZOOM", () => ed.Zoom(double.Parse(ed.GetString("\nScale factor: ").StringResult, CultureInfo.InvariantCulture)) },
                { "LINE", () => doc.Database.ModelSpace.Append("AcDbLine") },
                { "MAPCSASSIGN", () => doc.Map.Srs = "PROJCS[\"" + ed.GetString("\nCoordinate system code: ").StringResult + "\"]" },
                { "PSCLOSE", () => PaletteSet.Sets.Where(ps => ps.Visible).ToList().ForEach(ps => ps.Close()) },
                { "REGEN", ed.UpdateScreen },
            };
            var apps = new List<IExtensionApplication>();
            foreach (string plugin in plugins)
            {
                foreach (Type type in Assembly.LoadFrom(plugin).GetTypes())
                {
                    var methods = type.GetMethods().Where(m => m.IsDefined(typeof(CommandMethodAttribute))).ToList();
                    if (methods.Count == 0 && !typeof(IExtensionApplication).IsAssignableFrom(type))
                        continue;
                    object instance = Activator.CreateInstance(type);
                    if (instance is IExtensionApplication app)
                    {
                        apps.Add(app);
                        app.Initialize();
                    }
                    foreach (MethodInfo method in methods)
                        commands[method.GetCustomAttribute<CommandMethodAttribute>().GlobalName] = () => method.Invoke(instance, null);
                }
            }
            while (true)
            {
                writer.Write("\nCommand: ");
                string name = ReadLine()?.Trim().ToUpperInvariant();
                Action command;
                if (name == null || name == "QUIT")
                    break;
                if (name == "")
                    continue;
                if (!commands.TryGetValue(name, out command))
                {
                    writer.Write("\nUnknown command \"" + name + "\".");
                    continue;
                }
                try
                {
                    command();
                }
                catch (System.Exception e)
                {
                    writer.Write("\n" + (e.InnerException ?? e).Message);
                }
                // Raised here even after the command threw; AutoCAD raises CommandFailed or
                // CommandCancelled instead of CommandEnded.
                doc.RaiseCommandEnded(name);
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
            apps.ForEach(app => app.Terminate());
            writer.WriteLine();
        }

        // The next line typed: first the keys that SendStringToExecute sent, then the user's
        internal static string ReadLine()
        {
            return pending.Count > 0 ? pending.Dequeue() : input.ReadLine();
        }

        // A space or a newline ends what was typed before it
        internal static void Send(string keys)
        {
            string[] entries = keys.Split(' ', '\n');
            // Text after the last space or newline is dropped here, whereas AutoCAD leaves it
            // typed on its command line.
            for (int i = 0; i < entries.Length - 1; i++)
                pending.Enqueue(entries[i]);
        }
    }
}
