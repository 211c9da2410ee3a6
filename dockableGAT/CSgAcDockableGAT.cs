/*
 * Opens a web page inside a dockable AutoCAD palette and notifies the server again when the
 * palette is closed. The commands read their values from the command line through getParameter,
 * one prompt per value. openObject builds an openGAT adapter URL, and openDockableGAT shows it in
 * the single shared palette set. The server settings and appId are kept in dict. When the palette
 * is hidden, PaletteSet_StateChange uses them to build a closeGAT URL, and closeGAT or any caught
 * error clears them.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Collections.Generic;

namespace dockableGAT
{
    public class CSgAcDockableGAT : IExtensionApplication
    {
        /// <summary>
        /// One palette set is created lazily by openDockableGAT and reused by later calls until
        /// closeGAT disposes it and sets this back to null.
        /// </summary>
        private PaletteSet _ps;
        private Palette p;
        /// <summary>
        /// Taken once, when the instance is built, from the document that is active at that moment;
        /// every prompt and message goes through it.
        /// </summary>
        Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
        /// <summary>
        /// Holds the protocol, serverName, serverPort, module and appId values that
        /// PaletteSet_StateChange needs to build the closeGAT URL; an empty dictionary means that
        /// URL cannot be built.
        /// </summary>
        private Dictionary<string, string> dict = new Dictionary<string, string>();

        public CSgAcDockableGAT()
        {

        }

        #region Extension Application methods
        // Manda .NET inicializar toda a Application
        public void Initialize()
        {
        }

        // Manda .NET terminar o seu uso de toda a Application
        public void Terminate()
        {
            // Drops the references to the palette set, editor and dictionary when AutoCAD unloads
            // the extension; nothing is disposed here.
            _ps = null;
            p = null;
            dict = null;
            ed = null;
        }
        #endregion

        #region command calls
        // Reune todos os parametros e depois abre o GAT
        [CommandMethod("OPENOBJECTCMD")]
        public void openObject()
        {
            try
            {
                // The sixteen prompts are answered strictly in this order, so a caller script must
                // send the values in exactly this sequence; a cancelled or empty answer becomes ""
                // and the remaining prompts still run.
                string objId = getParameter();
                string featuretype = getParameter();
                string appId = getParameter();
                string planGIS = getParameter();
                string domain = getParameter();
                string user = getParameter();
                string database = getParameter();
                string language = getParameter();
                string serverName = getParameter();
                string serverPort = getParameter();
                string protocol = getParameter();
                string module = getParameter();
                // This value is passed to openDockableGAT as the palette set's title and name, not
                // as a docking side.
                string leftOrRightDock = getParameter();
                string colorTheme = getParameter();
                string authorization = getParameter();
                string appName = getParameter();

                // These five entries are the only ones the close handler reads; with any of them
                // missing, the closeGAT URL is skipped.
                addElementToTheDictionary("protocol", protocol);
                addElementToTheDictionary("serverName", serverName);
                addElementToTheDictionary("serverPort", serverPort);
                addElementToTheDictionary("module", module);
                // The authorization answer, not the appId answer, is stored under "appId" and sent
                // as the appId query value.
                addElementToTheDictionary("appId", authorization);

                string url = protocol;
                url += "://";
                url += serverName;
                url += ":";
                url += serverPort;
                url += "/";
                url += module;

                url += "/adapter?action=openGAT&objId=";
                url += objId;
                url += "&featureType=";
                url += featuretype;
                url += "&planGIS=";
                url += planGIS;
                url += "&domain=";
                url += domain;
                url += "&user=";
                url += user;
                url += "&database=";
                url += database;
                url += "&language=";
                url += language;
                url += "&colorTheme=";
                url += colorTheme;
                url += "&appId=";
                url += authorization;
                url += "&appName=";
                url += appName;

                openDockableGAT(url, leftOrRightDock);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\nOPENOBJECTCMD" + ex.Message);
                System.Windows.Forms.MessageBox.Show(ex.Message);
                if (dict != null)
                {
                    dict.Clear();
                }
            }
        }

        // Lê um parâmetro
        public string getParameter()
        {
            string param = "";
            try
            {
                PromptResult pr;
                // Returns "" both when the prompt is not OK, for example when it is cancelled, and
                // when the answer is empty, so callers cannot tell those cases apart.
                pr = ed.GetString("\nParam: ");
                if (pr.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nParam NOK");
                    return "";
                }
                param = pr.StringResult;
                if (param == null || param.Equals(""))
                {
                    ed.WriteMessage("\nParam is null or is empty");
                    return "";
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\ngetParameter" + ex.Message);
                System.Windows.Forms.MessageBox.Show(ex.Message);
                if (dict != null)
                {
                    dict.Clear();
                }
            }
            return param;
        }

        // Após estar aberto o paleteSet, se não havia informação sobre o appId, e os outros dados não são necessários,
        // então é necessário apenas fazer set do appId no dicionário
        [CommandMethod("SETAPPIDTOPS")]
        public void setAppId()
        {
            // Overwrites only the "appId" entry and leaves the other server values already stored
            // in dict as they are.
            string appId = getParameter();
            addElementToTheDictionary("appId", appId);
        }

        // Quando o utilizador clica em sair do GAT, é chamada esta função que remove o paleteSet do AutoCAD
        // como não se pode fechar a janela dentro do iFrame então é necessario invocar este comando para fechar a janela
        [CommandMethod("CLOSEDOCKABLEGATCMD")]
        public void closeGAT()
        {
            try
            {
                if (_ps != null)
                {
                    // The palette set is hidden before it is disposed, and its references and the
                    // stored server values are cleared afterwards.
                    _ps.Visible = false;
                    if (_ps != null && !_ps.IsDisposed)
                    {
                        _ps.Dispose();
                    }
                    p = null;
                    _ps = null;
                    dict.Clear();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\nCLOSEDOCKABLEGATCMD" + ex.Message);
                System.Windows.Forms.MessageBox.Show(ex.Message);
                if (dict != null)
                {
                    dict.Clear();
                }
            }
        }

        // Recebe diretamente o url e o nome e abre o paleteSet
        [CommandMethod("OPENOBJECTURLCMD")]
        public void openURL()
        {
            // Expects two answers in order: a full absolute URL, then the label used as the
            // palette set's name and tab title.
            string url = getParameter();
            string objLabel = getParameter();
            openDockableGAT(url, objLabel);
        }
        #endregion

        #region not command calls
        // Recebe o url e abre a janela do paletSet com esse url
        public void openDockableGAT(string url, string objLabel)
        {
            try
            {
                // The palette set and its StateChanged subscription are created only once, so the
                // handler is never attached twice.
                if (_ps == null)
                {
                    _ps = new PaletteSet(objLabel);
                    _ps.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.Snappable;
                    _ps.StateChanged += PaletteSet_StateChange;
                }

                // The name is refreshed on every call, so a reused palette set takes the latest
                // label.
                _ps.Name = objLabel;

                // Parsing happens before the current palette is removed, so a malformed or
                // relative URL throws UriFormatException and leaves the existing page in place.
                Uri theUri = new Uri(url);

                // Removing index 0 before adding keeps at most one palette in the set; each call
                // replaces the page instead of adding a tab.
                if (_ps.Count != 0)
                {
                    _ps[0].PaletteSet.Remove(0);
                }

                // Showing the set after adding makes the new page visible even if the set was
                // hidden earlier.
                p = _ps.Add(objLabel, theUri);
                _ps.Visible = true;

            }
            catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception || ex is UriFormatException)
            {
                ed.WriteMessage("\nopenDockableGAT" + ex.Message);
                System.Windows.Forms.MessageBox.Show(ex.Message);
                if (dict != null)
                {
                    dict.Clear();
                }
            }
        }
        #endregion

        #region PaletteSet_StateChange
        // Esta função paletteSet_StateChange é chamada quando o utilizador clica no "X" do palteSet sem passar pelo
        // botão de "sair"
        public void PaletteSet_StateChange(object sender, PaletteSetStateEventArgs e)
        {
            if (e.NewState == StateEventIndex.Hide) //user has clicked on the X to close the palette
            {
                // The notification is built only when the palette set is gone or no longer
                // visible, not on every hide event of a visible set.
                if (_ps == null || (_ps != null && _ps.Visible == false))
                {
                    // Ir buscar os paramentros que foram introduzidos no palete
                    string serverName;
                    // Any missing key clears all stored values and returns without contacting the
                    // server; e.g. after openURL alone nothing has been stored, so closing sends
                    // nothing.
                    if (!dict.TryGetValue("serverName", out serverName))
                    {
                        dict.Clear();
                        return;
                    }
                    string serverPort;
                    if (!dict.TryGetValue("serverPort", out serverPort))
                    {
                        dict.Clear();
                        return;
                    }
                    string protocol;
                    if (!dict.TryGetValue("protocol", out protocol))
                    {
                        dict.Clear();
                        return;
                    }
                    string module;
                    if (!dict.TryGetValue("module", out module))
                    {
                        dict.Clear();
                        return;
                    }
                    string appId;
                    if (!dict.TryGetValue("appId", out appId))
                    {
                        dict.Clear();
                        return;
                    }

                    string url = protocol + "://" + serverName + ":" + serverPort + "/" + module + "/adapter?action=closeGAT&appId=" + appId;

                    Uri theUri = new Uri(url);

                    // A separate, unnamed palette set is given the closeGAT URL as its page and is
                    // then hidden and disposed; the shared _ps is not touched.
                    PaletteSet aux = new PaletteSet("");
                    aux.Add("", theUri);
                    aux.Visible = false;
                    if (!aux.IsDisposed)
                    {
                        aux.Dispose();
                    }
                    p = null;
                    aux = null;
                    // Clearing the values here means a second hide event finds no keys and sends
                    // nothing more.
                    dict.Clear();
                }
            }
        }
        #endregion

        #region Funçoões aux
        private void addElementToTheDictionary(string key, string value)
        {
            // Removing the key first means a repeated key replaces the old value, whereas
            // Dictionary.Add alone would throw on a duplicate.
            if (dict.ContainsKey(key))
            {
                dict.Remove(key);
            }
            dict.Add(key, value);
        }
        #endregion
    }
}
