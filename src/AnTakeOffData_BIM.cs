/*
 * Keeps a take-off project in memory: a flat list of WBS nodes linked by ParentID, each holding
 * measurement lines (MovItem) that point to shared price-list voices (TarVoice), plus reactor
 * links from drawing objects, categories and variables. One integer counter hands out IDs to nodes
 * and lines, so creating items, merging and building summaries all advance it. Totals flow upward:
 * WbsManager.Calc sums WbsItem.Calc, which sums line amounts, and per-voice totals are gathered
 * the same way. Merging another manager shifts its IDs past the local counter and swaps its voices
 * for local ones with the same code, so reference comparisons of voices keep matching.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AnTakeOffData
{
    public class WbsManager
    {
        /// <summary>
        /// Backing counter for NewHandle; zero means no ID has been handed out yet.
        /// </summary>
        int m_nHandle;
        /// <summary>
        /// Reads the whole file as JSON and lets Json.NET build the manager through the public
        /// parameterless constructor, so the lists exist before they are filled.
        /// </summary>
        public static WbsManager LoadFromFile(string csFile)
        {
            string content = System.IO.File.ReadAllText(csFile);
            return JsonConvert.DeserializeObject<WbsManager>(content);
        }


        /// <summary>
        /// Raised once per matching reactor by ReactorUpdate, with that reactor's EntMisItem as
        /// sender.
        /// </summary>
        public event EventHandler<AcadEventArgs> UpdateFromReactor;
        public string LastError { get; set; }
        public WbsItem CurWbs { get; set; }
        public List<TakeOffReactorElem> Reactors { get; private set; }
        public List<WbsItem> WbsItems { get; private set; }
        public List<TarVoice> EDP { get; private set; }
        /// <summary>
        /// Reading advances the counter before returning it, so each read consumes an ID: on a
        /// fresh manager the first read gives 1 and the next gives 2. The setter only stores the
        /// value, so the next read returns that value plus one.
        /// </summary>
        public int NewHandle
        {
            get { return ++m_nHandle; }
            set { m_nHandle = value; }
        }
        public List<CatItem> CatItems { get; private set; } = new List<CatItem>();
        public List<TechniqueItem> TechniqueItems { get; private set; }= new List<TechniqueItem>();
        public List<string> Log { get; private set; } = new List<string>();
        public List<VarItem> VarItems { get; set; } = new List<VarItem>();

        /// <summary>
        /// CurWbs stays null until CreateNewWbsPrj runs or a caller sets it, and AttachMis needs it
        /// set.
        /// </summary>
        public WbsManager()
        {
            Reactors = new List<TakeOffReactorElem>();
            EDP = new List<TarVoice>();
            WbsItems = new List<WbsItem>();
            WDec.Create();
            LastError = string.Empty;
        }

        /// <summary>
        /// Builds the two-node starting tree: on a fresh manager "Wbs" gets ID 1 as a root
        /// (ParentID 0) and "Prj" gets ID 2 under it, and Prj becomes the current node.
        /// </summary>
        public void CreateNewWbsPrj()
        {
            WbsItem wbs0 = new WbsItem() { Name = "Wbs", ID = NewHandle };
            WbsItems.Add(wbs0);
            WbsItem Prj = new WbsItem() { Name = "Prj", ID = NewHandle };
            Prj.ParentID = wbs0.ID;
            WbsItems.Add(Prj);
            CurWbs = Prj;
        }

        /// <summary>
        /// Clears the selection flag on every node, voice and line; SetupSelection does not clear
        /// earlier selections itself.
        /// </summary>
        public void Unselect()
        {
            foreach (WbsItem cWk in WbsItems)
                cWk.Selected = false;

            foreach (TarVoice cEdp in EDP)
                cEdp.Selected = false;

            foreach (WbsItem cWk in WbsItems)
                foreach (MovItem cMov in cWk.MovItems)
                    cMov.Selected = false;


        }

        /// <summary>
        /// Marks a line together with its node and its voice, so the line must have both Wbs and
        /// EdpVoice set.
        /// </summary>
        public void SetupSelection(MovItem cMov)
        {
            if (cMov == null)
                throw new Exception("Invalid MovItem");

            cMov.Selected = true;
            cMov.Wbs.Selected = true;
            cMov.EdpVoice.Selected = true;

        }

        /// <summary>
        /// Compares each reactor's drawing object with Equals and raises UpdateFromReactor for
        /// every match, so several reactors on one object give several events. Matches are counted
        /// only when a handler is attached, so the result is false both when nothing matches and
        /// when nobody listens.
        /// </summary>
        public bool ReactorUpdate(object CurDbObject)
        {
            int nCount = 0;
            foreach (TakeOffReactorElem cReac in Reactors)
            {
                if (cReac.EntDBObject.Equals(CurDbObject))
                {
                    if (UpdateFromReactor != null)
                    {
                        AcadEventArgs arg = new AcadEventArgs();
                        arg.EntDBObject = CurDbObject;
                        arg.ModeCalc = cReac.ModeCalc;
                        UpdateFromReactor(cReac.EntMisItem, arg);
                        nCount++;
                    }
                }
            }

            return nCount > 0;
        }

        /// <summary>
        /// A null or empty name falls back to "Wbs"; a null parent leaves ParentID at 0, which
        /// makes the node a root. The new node does not become current.
        /// </summary>
        public WbsItem AddWbs(WbsItem curWbs, string csName)
        {
            if (string.IsNullOrEmpty(csName))
                csName = "Wbs";

            WbsItem wbs = new WbsItem() { Name = csName, ID = NewHandle };
            WbsItems.Add(wbs);
            if (curWbs != null)
                wbs.ParentID = curWbs.ID;
            return wbs;
        }

        /// <summary>
        /// Linear search by ID; returns null when no node has that ID.
        /// </summary>
        public WbsItem GetWbs(int nID)
        {
            foreach (WbsItem wbs in WbsItems)
                if (wbs.ID == nID)
                    return wbs;

            return null;
        }

        /// <summary>
        /// Each WbsItem.Calc also stores its subtotal in the node's Value, so this call refreshes
        /// those cached values as a side effect.
        /// </summary>
        public double Calc()
        {
            double dTot = 0.0;
            foreach (WbsItem cWbs in WbsItems)
                dTot += cWbs.Calc();
            return dTot;
        }
        /// <summary>
        /// Totals quantity and amount of every line whose voice is this very instance, because
        /// WbsItem.Calc compares references; a separate object with the same code adds nothing.
        /// </summary>
        public void Calc(TarVoice cTarVoice, out double dQta, out double dImporto)
        {
            dQta = 0;
            dImporto = 0;
            foreach (WbsItem cWbs in WbsItems)
            {
                cWbs.Calc(cTarVoice, out double tQta, out double tImporto);
                dQta += tQta;
                dImporto += tImporto;
            }
        }
        public void AddReactor(TakeOffReactorElem cReactorItem)
        {
            Reactors.Add(cReactorItem);
        }

        /// <summary>
        /// Deduplicates by Code: when a voice with that code already exists, the existing one is
        /// returned and the argument is not stored, so callers must keep the return value. Example:
        /// adding a second voice with an existing code returns the first and leaves the list size
        /// unchanged.
        /// </summary>
        public TarVoice AddEDP(TarVoice cVoice)
        {
            TarVoice cEDP = EDP.Find(o => o.Code == cVoice.Code);
            if (cEDP != null)
                return cEDP;

            EDP.Add(cVoice);
            return cVoice;
        }
        public void UpdateBlocks(int nCount, IntPtr oldIdPtr)
        {
            foreach (WbsItem wbs in WbsItems)
            {
                wbs.UpdateBlocks(nCount, oldIdPtr);
            }
        }
        public void EraseBlocks(IntPtr nPtr)
        {
            foreach (WbsItem wbs in WbsItems)
            {
                wbs.EraseBlocks(nPtr);
            }
        }

        /// <summary>
        /// Resets the counter so the next NewHandle read returns 1 again; categories, variables,
        /// techniques and the log are kept.
        /// </summary>
        public void Clear()
        {
            Reactors.Clear();
            EDP.Clear();
            WbsItems.Clear();
            m_nHandle = 0;
            CurWbs = null;
        }
        /// <summary>
        /// Grafts all nodes of another manager under cCurWbs, changing that manager's objects in
        /// place. One handle is taken as an offset and added to every node and line ID; roots get
        /// cCurWbs as parent, and other nodes keep their relations because ParentID shifts by the
        /// same offset. Example: local counter 5 gives offset 6; incoming root 1 becomes 7 under
        /// cCurWbs, and node 2 under 1 becomes 8 under 7.
        /// </summary>
        public bool Merge(WbsItem cCurWbs, WbsManager cWbsMngr)
        {
            try
            {
                foreach (TarVoice edp in cWbsMngr.EDP)
                    AddEDP(edp);

                // Reading NewHandle also reserves the offset itself, so incoming IDs of 1 or more
                // land above every existing local ID.
                int nCurHandle = NewHandle;
                foreach (WbsItem wbs in cWbsMngr.WbsItems)
                {
                    if (wbs.ParentID == 0)
                    {
                        wbs.ParentID = cCurWbs.ID;
                        wbs.ID += nCurHandle;
                    }
                    else
                    {
                        wbs.ParentID += nCurHandle;
                        wbs.ID += nCurHandle;
                    }

                    WbsItems.Add(wbs);
                    // Each line's voice is replaced by the local voice with the same code, so
                    // per-voice totals, which compare references, include the merged lines.
                    foreach (MovItem mov in wbs.MovItems)
                        mov.EdpVoice = AddEDP(mov.EdpVoice);

                    wbs.Reframe(nCurHandle);
                }

                // Reading the other manager's NewHandle returns its counter plus one, and adding
                // it moves the local counter past every shifted ID. Example: counter 6 after the
                // offset and other counter 3 give 6 + 4 = 10, above the highest shifted ID 9.
                m_nHandle += cWbsMngr.NewHandle;

                return true;
            }
            catch(Exception e)
            { 
                   // On failure the message goes to LastError and false is returned; nodes added
                   // before the exception stay in the list.
                   LastError= e.Message;
                return false;
            }
        }
        /// <summary>
        /// Unlike Merge, no nodes are added: every line of the other manager is moved into cCurWbs
        /// and into the named module, which is created if missing, and the other nodes' line lists
        /// are emptied. Line IDs shift by a fresh handle and the counter advances as in Merge.
        /// </summary>
        public bool MergeModule(string csModuleName, WbsItem cCurWbs, WbsManager cWbsMngr)
        {
            try
            {
                ModuleItem cModuleItem= cCurWbs.GetModule(csModuleName);

                foreach (TarVoice edp in cWbsMngr.EDP)
                    AddEDP(edp);

                int nCurHandle = NewHandle;
                foreach (WbsItem wbs in cWbsMngr.WbsItems)
                {
                    wbs.Reframe(nCurHandle);
                    foreach (MovItem mov in wbs.MovItems)
                    {
                        // Repointing the node reference makes the line report to its new owner for
                        // selection and lookups.
                        mov.Wbs = cCurWbs;
                        mov.EdpVoice = AddEDP(mov.EdpVoice);
                        cCurWbs.MovItems.Add(mov);
                        cModuleItem.MovItems.Add(mov);
                    }

                    wbs.MovItems.Clear();
                }

                m_nHandle += cWbsMngr.NewHandle;

                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null voice; otherwise finds or creates the line for that voice in
        /// CurWbs, which must not be null, and adds a measure to it.
        /// </summary>
        public MisItem AttachMis(TarVoice cEDP)
        {
            if (cEDP == null)
                return null;

            return CurWbs.GetMov(this, cEDP).AddMeasure();
        }
        /// <summary>
        /// Exact, case-sensitive match on Code; null when no voice matches.
        /// </summary>
        public TarVoice GetEDP(string csEDPName)
        {
            foreach (TarVoice edp in EDP)
                if (edp.Code.Equals(csEDPName))
                    return edp;

            return null;
        }
        public void TechniquesProcess()
        {
            TechniqueItems.Clear();
            foreach(WbsItem cWbs in WbsItems)
            {
                foreach(MovItem cMov in cWbs.MovItems)
                {
                    if (cMov.Name.Contains("@TEC") && cMov.Name == "@TEC001")
                    {
                        TechniqueFacadeFE tec = new TechniqueFacadeFE();
                        tec.Mov = cMov;
                        TechniqueItems.Add(tec);
                    }
                }
            }
        }
        /// <summary>
        /// Adds a root category when the parent handle is 0, otherwise a child of a top-level
        /// category; parents are looked up only in CatItems itself, so a grandchild cannot be
        /// added. Errors are written to Log instead of being thrown.
        /// </summary>
        public void AddCat(int nHandleParentCat, int nHandleCat, string csCatName, string csCatDescr)
        {
            try
            {
                if (nHandleParentCat == 0 && nHandleCat == 0)
                    throw (new Exception("Invalid Cat args"));

                if (nHandleParentCat == 0)
                {
                    CatItem cNewCat = new CatItem(nHandleCat, csCatName, csCatDescr);
                    CatItems.Add(cNewCat);
                }
                else
                {
                    CatItem cParentCat = CatItems.Find(o => o.ID == nHandleParentCat);
                    if (cParentCat == null)
                        Log.Add("Failed to find Parent " + nHandleParentCat);
                    else
                        cParentCat.CatItems.Add(new CatItem(nHandleCat, csCatName, csCatDescr));

                }
            }

            catch (Exception e)
            {
                Log.Add(e.Message);
            }
        }
        /// <summary>
        /// Same lookup rules as AddCat, but returns the new variable, or null on any failure with
        /// the reason written to Log.
        /// </summary>
        public VarItem AddVar(int nIDP, int nID, string csVarName, string csVarDescr, int nClass)
        {
            try
            {
                if (nIDP == 0 && nID == 0)
                    throw (new Exception("Invalid Var args"));

                if (nIDP == 0)
                {
                    VarItem cNewVar = new VarItem(nIDP, nID, csVarName, csVarDescr, nClass);
                    VarItems.Add(cNewVar);
                    return cNewVar;
                }
                else
                {
                    VarItem cParentVar = VarItems.Find(o => o.ID == nIDP);
                    if (cParentVar == null)
                    {
                        Log.Add("Failed to find Var Parent " + nIDP);
                        return null;
                    }
                    else
                    {
                        VarItem cNewVar = new VarItem(nIDP, nID, csVarName, csVarDescr, nClass);
                        cParentVar.VarItems.Add(cNewVar);
                        return cNewVar;
                    }
                }
            }

            catch (Exception e)
            {
                Log.Add(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Builds new summary lines on every read, one per voice, with totals across all nodes;
        /// each read consumes one handle per voice, so reading it moves the ID counter.
        /// </summary>
        public IEnumerable<MovItem> EDPItems
        {
            get
            {
                List<MovItem> EDPMOVItems = new List<MovItem>();
                foreach (TarVoice edp in EDP)
                {
                    MovItem item = new MovItem(NewHandle);
                    item.EdpVoice = edp;
                    Calc(edp, out double dQta, out double dImporto);
                    item.Importo = dImporto;
                    item.Qta = dQta;
                    EDPMOVItems.Add(item);
                }

                return EDPMOVItems;
            }

        }
        public string Command { get; set; }


    }
    public class TarVoiceEventArgs : EventArgs
    {
        public TarVoice Item { get; set; }
    }

    public class MisItemEventArgs : EventArgs
    {
        public MisItem Item { get; set; }
        public EntModeCalc eModeCalc { get; set; }
    }

    public enum EntAction
    {
        None,
        Modified,
        Erased,
        Show,
        Report
    }


    public enum EntModeCalc
    {
        Linear,
        Area,
        Block
    }

    public enum WbsMode
    {
        None,
        Rebase
    }
    public class LoadFileEventArgs : EventArgs
    {
        public WbsManager WbsManager { get; set; }
        public WbsMode Mode { get; set; }
    }

    public class AcadEventArgs : EventArgs
    {
        public EntAction Mode;
      
        public EntModeCalc ModeCalc;

        public object EntDBObject { get; set; }
        public MovItem MovItem { get; set; }

    }
    /// <summary>
    /// Links a drawing object to the item it updates; ReactorUpdate matches on EntDBObject and
    /// passes EntMisItem as the event sender.
    /// </summary>
    public class TakeOffReactorElem
    {
        public object EntDBObject;
        public object EntMisItem;
        public EntModeCalc ModeCalc;
    }
    public class WbsItem
    {
        public int ID { get; set; }
        public int ParentID { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
       
        /// <summary>
        /// Finds the line for a voice by reference, since TarVoice does not override Equals;
        /// otherwise creates one with a handle from the manager, so lines added this way stay one
        /// per voice in a node.
        /// </summary>
        public MovItem GetMov(WbsManager cMng, TarVoice cEDP)
        {
            foreach (MovItem cMov in MovItems)
            {
                if (cMov.EdpVoice.Equals(cEDP))
                    return cMov;
            }

            MovItem mi = new MovItem(cMng.NewHandle);
            mi.Wbs = this;
            mi.EdpVoice = cEDP;
            MovItems.Add(mi);
            return mi;
        }
      

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public double Progress { get; set; }
        public string Resources { get; set; }
        public bool Selected { get; set; }

        public List<ModuleItem> ModuleItems = new List<ModuleItem>();

        public Guid Guid { get; set; }
        public bool Print { get; set; }

        public List<MovItem> MovItems= new List<MovItem>();


        public IReadOnlyList<int> PredecessorIDs { get; private set; }

        /// <summary>
        /// New nodes get a fresh Guid and a one-week span starting at today's midnight, with
        /// EndTime set to StartTime plus seven days.
        /// </summary>
        public WbsItem()
        {
            Guid = Guid.NewGuid();
            Name = "";
            StartTime = DateTime.Today;
            Duration = new TimeSpan(7,0,0,0,0);
            EndTime = StartTime + Duration;
            Resources = "";
        }
        /// <summary>
        /// Stores the sum in Value as well, so Value is only current after a call.
        /// </summary>
        public double Calc()
        {
            double dTot = 0;
            foreach (MovItem cMov in MovItems)
                dTot+= cMov.Importo;

            Value = dTot;
            return dTot;
        }
        /// <summary>
        /// Shifts line IDs by the merge offset; node ID and ParentID are shifted by the caller.
        /// </summary>
        public void Reframe(int nCurHandle)
        {
            foreach (MovItem cMov in MovItems)
            {
                cMov.ID += nCurHandle;
            }
        }
        public void Calc(TarVoice cTarVoice, out double dQta, out double dImporto)
        {
            dQta = 0;
            dImporto = 0;
            foreach (MovItem cMov in MovItems)
            {
                if (cMov.EdpVoice == cTarVoice)
                {
                    dImporto += cMov.Importo;
                    dQta += cMov.Qta;
                }
            }
        }
        public void UpdateBlocks(int nCount, IntPtr oldIdPtr)
        {
            foreach (MovItem mov in MovItems)
            {
                mov.UpdateBlocks(nCount, oldIdPtr);
            }
        }
        public void EraseBlocks(IntPtr nPtr)
        {
            foreach (MovItem mov in MovItems)
            {
                mov.EraseBlocks(nPtr);
            }
        }

        /// <summary>
        /// Find-or-create by exact name; a new module gets this node as its back-reference.
        /// </summary>
        public ModuleItem GetModule(string csModuleName)
        {
            ModuleItem cMod = ModuleItems.Find(o => o.Name == csModuleName);
            if (cMod != null)
                return cMod;

            cMod = new ModuleItem();
            cMod.Name = csModuleName;
            ModuleItems.Add(cMod);
            cMod.Wbs = this;
            return cMod;
        }
        public void CreateGUID()
        {
            Guid= Guid.NewGuid();
        }

    }
    public class TarVoice
    {
        public int ID { get; set; }
        public int ParentID { get; set; }
        [Display(Name = "Art")]
        public string Code { get; set; }
        [Display(Name = "Descrizione")]
        public string Descr { get; set; }
        /// <summary>
        /// For descriptions over 330 characters, keeps the first 200 characters cut back to their
        /// last space, then " ... ", then the last 130 characters with everything up to their first
        /// space dropped. Example: 400 characters give about 190 + 5 + 125 characters. Descr must
        /// not be null.
        /// </summary>
        public string DescrRid 
        {
            get
            {
                string s = Descr;
                int i = s.Length;
                if (s.Length > 330)
                {
                    s = s.Substring(0, 200);
                    int at = s.LastIndexOf(' ');
                    string csTail = Descr.Substring(i - 130, 130);
                    int atTail = csTail.IndexOf(' ');
                    csTail = csTail.Substring(atTail + 1);
                    return s.Substring(0, at) + " ... " + csTail;
                }

                return Descr;
            }
           }
        public int Voice { get; set; }

        public string UM { get; set; }
        [Display(Name = "Prezzo[€]")]
        public double Price { get;  set; }
        public bool Selected { get; set; }
    }


}
