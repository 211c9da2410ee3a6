// Stand-in for the Map 3D API that the plug-ins call: the drawing's map, its layers and its coordinate system.
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.Gis.Map.Platform
{
    public class AcMapLayer
    {
        readonly string name;
        internal bool Visible = true;
        internal AcMapLayer(string name) { this.name = name; }
        public string GetName() { return name; }
        public void SetVisible(bool visible) { Visible = visible; }
    }

    public class AcMapMap
    {
        readonly List<AcMapLayer> layers = new List<AcMapLayer>();
        internal string Srs = "";

        public static AcMapMap GetCurrentMap() { return Application.DocumentManager.MdiActiveDocument.Map; }
        public string GetMapSRS() { return Srs; }
        public List<AcMapLayer> GetLayers() { return layers; }

        // A layer file holds a line a layer: its name, then its coordinate system.
        // Its layers come shown, drawn on one Map surface on top of the current space.
        public void LoadLayer(string path)
        {
            foreach (string line in File.ReadAllLines(path))
                layers.Add(new AcMapLayer(line.Split(' ')[0]));
            Application.DocumentManager.MdiActiveDocument.Database.ModelSpace.Append("AcMapSurfaceEntity");
        }
    }
}

namespace OSGeo.MapGuide
{
    /// <summary>
    /// ConvertWktToCoordinateSystemCode returns the first quoted name, where MapGuide looks the WKT
    /// up in its coordinate system dictionary.
    /// </summary>
    public class MgCoordinateSystemFactory
    {
        // The name that the WKT gives its coordinate system, as in PROJCS["LL84",...]
        public string ConvertWktToCoordinateSystemCode(string wkt) { return wkt.Split('"')[1]; }
    }
}
