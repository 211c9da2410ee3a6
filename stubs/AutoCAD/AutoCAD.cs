// Stand-in for the AutoCAD .NET API that the plug-ins call: a drawing held in memory, its command line on the host's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Gis.Map.Platform;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public class Exception : System.Exception { }

    public class RXClass
    {
        public string Name { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public class Document
    {
        internal readonly AcMapMap Map = new AcMapMap();
        public Database Database { get; } = new Database();
        public Editor Editor { get; }
        public event CommandEventHandler CommandEnded;

        internal Document() { Editor = new Editor(Database, Map); }

        /// <summary>
        /// The activate, wrapUpInactiveDoc and echoCommand flags are ignored here, unlike AutoCAD,
        /// which uses them; the keys only join the host's queue.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Host.Send(command);
        }

        internal void RaiseCommandEnded(string name)
        {
            CommandEnded?.Invoke(this, new CommandEventArgs { GlobalCommandName = name });
        }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public string GlobalCommandName { get; internal set; }
    }

    public delegate void BeginQuitEventHandler(object sender, BeginQuitEventArgs e);

    public class BeginQuitEventArgs : EventArgs { }

    namespace Core
    {
        public static class Application
        {
            public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
            public static event BeginQuitEventHandler BeginQuit;

            internal static void Quit()
            {
                BeginQuit?.Invoke(null, new BeginQuitEventArgs());
                BeginQuit = null;
            }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; }
    }

    public class Editor
    {
        readonly ViewTableRecord view = new ViewTableRecord { Height = 100, Width = 160 };
        readonly Database db;
        readonly AcMapMap map;

        internal Editor(Database db, AcMapMap map)
        {
            this.db = db;
            this.map = map;
        }

        // An empty line is an empty answer; the end of input cancels
        public PromptResult GetString(string message)
        {
            Host.Out.Write(message);
            string line = Host.ReadLine();
            return new PromptResult { Status = line == null ? PromptStatus.Cancel : PromptStatus.OK, StringResult = line };
        }

        public void WriteMessage(string message) { Host.Out.Write(message); }

        public ViewTableRecord GetCurrentView()
        {
            ViewTableRecord current = new ViewTableRecord();
            current.CopyFrom(view);
            return current;
        }

        public void SetCurrentView(ViewTableRecord value) { view.CopyFrom(value); }

        internal void Zoom(double factor)
        {
            view.Height /= factor;
            view.Width /= factor;
        }

        // Prints the screen: the view, the map's layers and the current space's entities bottom to top
        public void UpdateScreen()
        {
            Host.Out.Write("\nView: " + view.Height + " x " + view.Width);
            Host.Out.Write("\nLayers: " + string.Join(", ", map.GetLayers().Select(layer => layer.GetName() + (layer.Visible ? " on" : " off"))));
            Host.Out.Write("\nEntities: " + string.Join(" ", db.ModelSpace.Select(id => id.ObjectClass.Name)));
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public struct ObjectId
    {
        internal DBObject Object;
        public RXClass ObjectClass => new RXClass { Name = Object.ClassName };
    }

    public class ObjectIdCollection : List<ObjectId> { }

    public class DBObject : IDisposable
    {
        internal string ClassName;
        public ObjectId ObjectId => new ObjectId { Object = this };
        /// <summary>
        /// Does nothing here; in AutoCAD it upgrades an object opened ForRead so that it can be
        /// written.
        /// </summary>
        public void UpgradeOpen() { }
        public void Dispose() { }
    }

    public class Database
    {
        internal readonly ViewTable Views = new ViewTable();
        internal readonly BlockTableRecord ModelSpace = new BlockTableRecord();
        public ObjectId ViewTableId => Views.ObjectId;
        /// <summary>
        /// Always the model space here; AutoCAD gives the paper space block instead while a
        /// layout's paper space is current.
        /// </summary>
        public ObjectId CurrentSpaceId => ModelSpace.ObjectId;
        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() { return new Transaction(); }
    }

    // The drawing is edited in place: a transaction only hands out its objects
    public class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored, so writing to an object opened ForRead does not throw here as it
        /// does in AutoCAD.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) { return id.Object; }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        /// <summary>
        /// Nothing is rolled back here; in AutoCAD, disposing a transaction that was not committed
        /// aborts its changes.
        /// </summary>
        public void Dispose() { }
    }

    // Its records are found by their current name
    public class ViewTable : DBObject
    {
        readonly List<ViewTableRecord> records = new List<ViewTableRecord>();
        public bool Has(string name) { return records.Any(record => record.Name == name); }
        public ObjectId this[string name] => records.First(record => record.Name == name).ObjectId;

        /// <summary>
        /// A second record with the same name is kept here, and Has and the indexer see the first;
        /// AutoCAD refuses a duplicate record name.
        /// </summary>
        public ObjectId Add(ViewTableRecord record)
        {
            records.Add(record);
            return record.ObjectId;
        }
    }

    public class ViewTableRecord : DBObject
    {
        public string Name { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }

        public void CopyFrom(ViewTableRecord other)
        {
            Height = other.Height;
            Width = other.Width;
        }
    }

    // Its entity ids, bottom to top
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        readonly DrawOrderTable drawOrder = new DrawOrderTable();
        public ObjectId DrawOrderTableId => drawOrder.ObjectId;
        internal void Append(string className) { drawOrder.Ids.Add(new DBObject { ClassName = className }.ObjectId); }
        /// <summary>
        /// Enumerates in draw order here, since the ids live only in the draw order table; AutoCAD
        /// enumerates a block's entities apart from its draw order table.
        /// </summary>
        public IEnumerator<ObjectId> GetEnumerator() { return drawOrder.Ids.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class DrawOrderTable : DBObject
    {
        internal readonly List<ObjectId> Ids = new List<ObjectId>();

        public void MoveToBottom(ObjectIdCollection ids)
        {
            Ids.RemoveAll(ids.Contains);
            Ids.InsertRange(0, ids);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4, Snappable = 8 }

    public enum StateEventIndex { Show, Hide }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public StateEventIndex NewState { get; internal set; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class Palette
    {
        public PaletteSet PaletteSet { get; internal set; }
    }

    // Starts hidden, as in AutoCAD
    public class PaletteSet : IDisposable
    {
        internal static readonly List<PaletteSet> Sets = new List<PaletteSet>();
        readonly List<Palette> palettes = new List<Palette>();
        bool visible;

        public PaletteSet(string name)
        {
            Name = name;
            Sets.Add(this);
        }

        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool IsDisposed { get; private set; }
        public int Count => palettes.Count;
        public Palette this[int index] => palettes[index];
        public event PaletteSetStateEventHandler StateChanged;

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                    Host.Out.Write("\nPaletteSet " + Name + (value ? " shown" : " hidden"));
                visible = value;
            }
        }

        // A browser palette: it loads the page at once, shown or not
        public Palette Add(string name, Uri url)
        {
            string status;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                    status = (int)response.StatusCode + " " + response.StatusDescription;
            }
            catch (WebException e)
            {
                status = e.Message;
            }
            Host.Out.Write("\nPalette " + name + " loaded " + url + " : " + status);
            Palette palette = new Palette { PaletteSet = this };
            palettes.Add(palette);
            return palette;
        }

        public void Remove(int index) { palettes.RemoveAt(index); }

        public void Dispose()
        {
            IsDisposed = true;
            Sets.Remove(this);
        }

        // The user clicks its X
        internal void Close()
        {
            Visible = false;
            StateChanged?.Invoke(this, new PaletteSetStateEventArgs { NewState = StateEventIndex.Hide });
        }
    }
}
