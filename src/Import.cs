/*
 * Loads a WbsManager from an XML document read from a file or from bytes, either replacing or
 * extending its WBS and price lists. LoadChildNodes walks the root's children and their children,
 * dispatching on element name to fill categories, variables, WBS entries, price voices and
 * movements with their measurements, in document order. Movements resolve their WBS entry, voice
 * and categories by ID in lists filled earlier, so those sections must come first, as Export.Save
 * writes them. Afterwards the manager is recalculated and NewHandle is moved to the highest ID
 * read. Failures come back as false with the message in LastError.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
namespace AnTakeOffData
{
    public class Import
    {
        /// <summary>
        /// Holds the reason for the last false return; a successful import leaves it unchanged.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Reads the document from cFile; csFileName is only checked for being non-empty and is not
        /// used to load. bAppend false clears the WBS and price lists before loading; true keeps
        /// them and adds to them.
        /// </summary>
        public bool ImportXml(WbsManager cWbsMng, string csFileName, byte[] cFile, bool bAppend = false)
        {
            if (cWbsMng == null)
            {
                LastError = "Invalid Wbs instance";
                return false;
            }
            if (string.IsNullOrEmpty(csFileName))
            {
                LastError = "Invalid File name";
                return false;
            }
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // The document is parsed before anything is cleared, so malformed or null content
                // returns false with the manager untouched.
                MemoryStream mStream = new MemoryStream(cFile);
                xDoc.Load(mStream);
                if (bAppend == false)
                {
                    cWbsMng.WbsItems.Clear();
                    cWbsMng.EDP.Clear();
                }
                // The log is emptied on each call of this overload, so it holds only messages from
                // this import; LoadChildNodes adds lookup and type errors to it.
                cWbsMng.Log.Clear();
                // An exception during loading comes after any clearing, so the method returns
                // false and keeps whatever was already added.
                LoadChildNodes(cWbsMng, xDoc, out int nNewHandle);
                cWbsMng.Calc();
                // nNewHandle is the highest ID found in the file. When replacing it becomes
                // NewHandle directly; when appending the larger of NewHandle - 1 and that ID wins,
                // e.g. NewHandle 50 with a file maximum of 40 gives 49, with 60 gives 60.
                cWbsMng.NewHandle = bAppend ? Math.Max(cWbsMng.NewHandle - 1, nNewHandle) : nNewHandle;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same flow as the byte overload but parses the file at csFileName; this overload does not
        /// clear Log, so earlier messages stay alongside new ones.
        /// </summary>
        public bool ImportXml(WbsManager cWbsMng, string csFileName, bool bAppend = false)
        {
            if (cWbsMng == null)
            {
                LastError = "Invalid Wbs instance";
                return false;
            }
            if (string.IsNullOrEmpty(csFileName))
            {
                LastError = "Invalid File name";
                return false;
            }
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // Load opens and parses the path before any list is cleared, so a missing or
                // malformed file returns false with the manager unchanged.
                xDoc.Load(csFileName);
                if (bAppend == false)
                {
                    cWbsMng.WbsItems.Clear();
                    cWbsMng.EDP.Clear();
                }
                LoadChildNodes(cWbsMng, xDoc, out int nNewHandle);
                cWbsMng.Calc();
                cWbsMng.NewHandle = bAppend ? Math.Max(cWbsMng.NewHandle - 1, nNewHandle) : nNewHandle;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills cWbsMng from xDoc and returns through nNewHandle the highest ID read from
        /// variables, WBS entries, voices and movements; category IDs are not counted. Example: WBS
        /// 1 and 2, voice 10 and movements 11 and 12 give 12.
        /// </summary>
        private void LoadChildNodes(WbsManager cWbsMng, XmlDocument xDoc, out int nNewHandle)
        { 
            // nNewHandle doubles as the current element's ID while parsing and is replaced by
            // nMaxHandle at the end.
            nNewHandle = 0;
            int nMaxHandle = 0;
            // These values live across elements: a WBS entry or voice lacking a field keeps the
            // value read for the previous one, and dPrice is shared by WBS Value and voice Price.
            bool bPrint = false;
            string csDescr = string.Empty, csTarArt = string.Empty, csDescrBig = string.Empty, csTarUM = string.Empty;
            int nIDp = 0;
            double dPrice = 0;

            // Only two levels are searched: children of the root, such as QuantoData, and their
            // children, which are the section elements; a section nested deeper is not seen.
            foreach (XmlNode pageNode in xDoc.DocumentElement.ChildNodes)
            {
                foreach (XmlNode cNode in pageNode.ChildNodes)
                {
                    // Command is kept as raw text; a later Command element overwrites an earlier
                    // one.
                    if (cNode.Name == "Command")
                    {
                        cWbsMng.Command = cNode.InnerText;
                    }
                    if (cNode.Name == "PrjCats")
                    {
                        // Declared once per PrjCats section, so a PrjCat missing an attribute or
                        // child reuses the previous category's value.
                        int nIDCAT = 0, nIDPCat = 0;
                        string csDescrc = string.Empty, csName = string.Empty;
                        foreach (XmlNode cCat in cNode.ChildNodes)
                        {
                            if (cCat.Name == "PrjCat")
                            {
                                XmlAttribute cAttrPrg = cCat.Attributes["ID"];
                                if (cAttrPrg != null)
                                    nIDCAT = Convert.ToInt32(cAttrPrg.Value);

                                cAttrPrg = cCat.Attributes["IDP"];
                                if (cAttrPrg != null)
                                    nIDPCat = Convert.ToInt32(cAttrPrg.Value);

                                foreach (XmlNode cCatPivot in cCat.ChildNodes)
                                {
                                    if (cCatPivot.Name == "Descr")
                                        csDescrc = cCatPivot.InnerText;
                                    else if (cCatPivot.Name == "Name")
                                        csName = cCatPivot.InnerText;
                                }

                                // AddCat takes the parent ID first, then the ID, description and
                                // name.
                                cWbsMng.AddCat(nIDPCat, nIDCAT, csDescrc, csName);
                            }
                        }
                    }
                    if (cNode.Name == "PrjVars")
                    {

                        foreach (XmlNode cVars in cNode.ChildNodes)
                        {
                            // Value fields are reset for every PrjVar, but nIDp and the ID held in
                            // nNewHandle are shared, so a variable without IDP or ID keeps the
                            // previous element's.
                            int nValueInt = 0, nValueType = 0, nCls=0;
                            string csDescrvar = string.Empty, csNamevar = string.Empty, csValuestr =string.Empty;
                            double dValueDouble = 0;
                            if (cVars.Name == "PrjVar")
                            {
                                XmlAttribute cAttrVars = cVars.Attributes["ID"];
                                if (cAttrVars != null)
                                    nNewHandle = Convert.ToInt32(cAttrVars.Value);
                                nMaxHandle = Math.Max(nMaxHandle, nNewHandle);
                                cAttrVars = cVars.Attributes["IDP"];
                                if (cAttrVars != null)
                                    nIDp = Convert.ToInt32(cAttrVars.Value);

                                cAttrVars = cVars.Attributes["Class"];
                                if (cAttrVars != null)
                                    nCls = Convert.ToInt32(cAttrVars.Value);

                                foreach (XmlNode cVarsPivot in cVars.ChildNodes)
                                {
                                    if (cVarsPivot.Name == "Descr")
                                        csDescrvar = cVarsPivot.InnerText;
                                    else if (cVarsPivot.Name == "Name")
                                        csNamevar = cVarsPivot.InnerText;
                                    else if (cVarsPivot.Name == "Value")
                                    {
                                        // Type selects which form of Val is read: 5 parses a
                                        // double with invariant culture, 1 keeps the text, 3
                                        // converts to int; e.g. Type 5 with Val "2.5" gives 2.5
                                        // whatever the thread culture.
                                        cAttrVars = cVarsPivot.Attributes["Type"];
                                        if (cAttrVars != null)
                                            nValueType = Convert.ToInt32(cAttrVars.Value);
                                        if (nValueType == 5)
                                        {
                                            cAttrVars = cVarsPivot.Attributes["Val"];
                                            if (cAttrVars != null)
                                                dValueDouble = double.Parse(cAttrVars.Value, CultureInfo.InvariantCulture);
                                        }
                                        else if (nValueType == 1)
                                        {
                                            cAttrVars = cVarsPivot.Attributes["Val"];
                                            if (cAttrVars != null)
                                                csValuestr = cAttrVars.Value;
                                        }
                                        else if (nValueType == 3)
                                        {
                                            cAttrVars = cVarsPivot.Attributes["Val"];
                                            if (cAttrVars != null)
                                                nValueInt = Convert.ToInt32(cAttrVars.Value);
                                        }

                                    }

                                }

                                // The variable is added before its type is checked, so an unknown
                                // Type still yields a variable, only without a value or type set,
                                // plus a log line.
                                VarItem cVarItem = cWbsMng.AddVar(nIDp,nNewHandle, csDescrvar, csNamevar, nCls);
                                if (nValueType == 5)
                                {
                                    cVarItem.ValueDbl = dValueDouble;
                                    cVarItem.TypeVar = VarItem.eType.Double;
                                }
                                else if (nValueType == 1)
                                {
                                    cVarItem.ValueStr = csValuestr;
                                    cVarItem.TypeVar = VarItem.eType.String;
                                }
                                else if (nValueType == 3)
                                {
                                    cVarItem.ValueInt = nValueInt;
                                    cVarItem.TypeVar = VarItem.eType.Int;
                                }
                                else
                                {
                                    cWbsMng.Log.Add(csDescrvar + " Error on Var Type");
                                }

                            }
                        }
                    }
                    if (cNode.Name == "Wbs")
                    {
                        foreach (XmlNode cWbs in cNode.ChildNodes)
                        {
                            if (cWbs.Name == "WbsPrj")
                            {
                                XmlAttribute cAttrPrg = cWbs.Attributes["ID"];
                                if (cAttrPrg != null)
                                    nNewHandle = Convert.ToInt32(cAttrPrg.Value);
                                nMaxHandle = Math.Max(nMaxHandle, nNewHandle);

                                cAttrPrg = cWbs.Attributes["IDP"];
                                if (cAttrPrg != null)
                                    nIDp = Convert.ToInt32(cAttrPrg.Value);

                                // Print is reset for each entry and is true only for the exact
                                // text "1"; Descr is not reset.
                                bPrint = false;
                                foreach (XmlNode cWbsPivot in cWbs.ChildNodes)
                                {
                                    if (cWbsPivot.Name == "Descr")
                                        csDescr = cWbsPivot.InnerText;
                                    else if (cWbsPivot.Name == "Print")
                                        bPrint = cWbsPivot.InnerText == "1";
                                    else if (cWbsPivot.Name == "Value")
                                        dPrice = double.Parse(cWbsPivot.InnerText, CultureInfo.InvariantCulture);
                                }
                                // An entry whose ID already exists, as when appending, is reused
                                // as it is, without taking the file's name, parent or Print;
                                // otherwise a new entry is added.
                                WbsItem cWbsItem = cWbsMng.GetWbs(nNewHandle);
                                if (cWbsItem == null)
                                {
                                    cWbsItem = new WbsItem { Name = csDescr, ID = nNewHandle, ParentID = nIDp, Print = bPrint };
                                    cWbsMng.WbsItems.Add(cWbsItem);
                                }
                                // CurWbs ends up as the last WBS entry processed.
                                cWbsMng.CurWbs = cWbsItem;
                            }
                        }
                    }

                    if (cNode.Name == "QuantoEDPList")
                    {
                        foreach (XmlNode cEdp in cNode.ChildNodes)
                        {
                            if (cEdp.Name == "QuantoEDP")
                            {
                                XmlAttribute cAttrPrg = cEdp.Attributes["ID"];
                                // A voice without ID keeps the previous element's ID in
                                // nNewHandle.
                                if (cAttrPrg != null)
                                    nNewHandle = Convert.ToInt32(cAttrPrg.Value);
                                nMaxHandle = Math.Max(nMaxHandle, nNewHandle);

                                foreach (XmlNode cEdpPivot in cEdp.ChildNodes)
                                {
                                    if (cEdpPivot.Name == "TarEDP")
                                        csTarArt = cEdpPivot.InnerText;
                                    else if (cEdpPivot.Name == "TarUM")
                                        csTarUM = cEdpPivot.InnerText;
                                    else if (cEdpPivot.Name == "Descr")
                                        csDescrBig = cEdpPivot.InnerText;
                                    else if (cEdpPivot.Name == "Price")
                                        dPrice = double.Parse(cEdpPivot.InnerText, CultureInfo.InvariantCulture);
                                }
                                // Voices are matched by code, not by ID: when a voice with this
                                // code already exists, nothing is added for this element.
                                TarVoice cEdpItem = cWbsMng.GetEDP(csTarArt);
                                if (cEdpItem == null)
                                {
                                    cEdpItem = new TarVoice { Code = csTarArt, Descr = csDescrBig, ID = nNewHandle, Price = dPrice, UM = csTarUM, Voice=1 };
                                    cWbsMng.EDP.Add(cEdpItem);
                                }
                            }
                        }
                    }
                    if (cNode.Name == "QuantoMOVItems")
                    {
                        foreach (XmlNode cMov in cNode.ChildNodes)
                        {

                            // These references are reset for each child of QuantoMOVItems, so
                            // nothing carries over between movements.
                            XmlAttribute cAttrPrg;
                            MovItem cMovItem = null;
                            WbsItem cWbsItem = null;
                            TarVoice cEdpItem = null;
                            CatItem cCatItem = null;

                            if (cMov.Name == "QuantoMOVItem")
                            {
                                int nIDWbs = 0, nIDTmp = 0;
                                // The movement object is built from the ID attribute and every
                                // child handler below writes into it, so each QuantoMOVItem is
                                // expected to carry an ID.
                                cAttrPrg = cMov.Attributes["ID"];
                                if (cAttrPrg != null)
                                {
                                    nNewHandle = Convert.ToInt32(cAttrPrg.Value);
                                    nMaxHandle = Math.Max(nMaxHandle, nNewHandle);
                                    cMovItem = new MovItem(nNewHandle);
                                }


                                    // Children are handled in document order, so QuantoMOVCATItem
                                    // must come before QuantoMOVSCATItem, which searches only the
                                    // children of the category already set.
                                    foreach (XmlNode cMovChild in cMov.ChildNodes)
                                {
                                    if (cMovChild.Name == "QuantoMOVWbsPrj")
                                    {
                                        cAttrPrg = cMovChild.Attributes["ID"];
                                        // The reference child must carry an ID attribute; without
                                        // it the read throws and the whole import returns false.
                                        nIDWbs = Convert.ToInt32(cAttrPrg.Value);
                                        // The WBS entry is looked up by ID among entries already
                                        // loaded; if none matches, a log line is added and the
                                        // movement stays detached, so no WBS list holds it after
                                        // the import.
                                        cWbsItem = cWbsMng.WbsItems.Find(o => o.ID == nIDWbs);
                                        if (cWbsItem == null)
                                        {
                                            cWbsMng.Log.Add("Wbs retrieve Failed "+ nIDWbs);
                                        }
                                        else
                                        {
                                            cMovItem.Wbs = cWbsItem;
                                            // The movement joins the WBS list at once, before its
                                            // measurements are read; later children still fill the
                                            // same object.
                                            cWbsItem.MovItems.Add(cMovItem);
                                        }

                                    }
                                    else if (cMovChild.Name == "QuantoMOVEDPItem")
                                    {
                                        cAttrPrg = cMovChild.Attributes["ID"];
                                        nIDTmp = Convert.ToInt32(cAttrPrg.Value);
                                        // Find yields null when no voice has this ID, and EdpVoice
                                        // is then null.
                                        cEdpItem = cWbsMng.EDP.Find(o => o.ID == nIDTmp);
                                        cMovItem.EdpVoice = cEdpItem;
                                    }
                                    else if (cMovChild.Name == "QuantoMOVCATItem")
                                    {
                                        cAttrPrg = cMovChild.Attributes["ID"];
                                        nIDTmp = Convert.ToInt32(cAttrPrg.Value);
                                        // Categories are searched only at the top level of
                                        // cWbsMng.CatItems; when that list is null, Cat stays
                                        // unset.
                                        if (cWbsMng.CatItems != null)
                                        {
                                            cCatItem = cWbsMng.CatItems.Find(o => o.ID == nIDTmp);
                                            cMovItem.Cat = cCatItem;
                                        }
                                    }
                                    else if (cMovChild.Name == "QuantoMOVSCATItem")
                                    {
                                        cAttrPrg = cMovChild.Attributes["ID"];
                                        nIDTmp = Convert.ToInt32(cAttrPrg.Value);
                                        if (cMovItem.Cat != null && cMovItem.Cat.CatItems != null)
                                        {
                                            // A subcategory that is not found leaves SubCat null.
                                            cCatItem = cMovItem.Cat.CatItems.Find(o => o.ID == nIDTmp);
                                            cMovItem.SubCat = cCatItem;
                                        }
                                    }

                                    else if (cMovChild.Name == "QuantoMOVGItem")
                                    {
                                        cAttrPrg = cMovChild.Attributes["ID"];
                                        int nIDm = Convert.ToInt32(cAttrPrg.Value);

                                        foreach (XmlNode cMovGroup in cMovChild.ChildNodes)
                                        {
                                            if (cMovGroup.Name == "QuantoMOVMis")
                                            {
                                                 // Each QuantoMOVMis adds one measurement through
                                                 // AddMeasure, so it is linked back to this movement.
                                                 MisItem cMisItem= cMovItem.AddMeasure();
                                                foreach (XmlNode cMovMis in cMovGroup.ChildNodes)
                                                {
                                                    if (cMovMis.Name == "Descr")
                                                        cMisItem.Descr = cMovMis.InnerText;
                                                    else if (cMovMis.Name == "FPU")
                                                    {
                                                        // The short names FPU, FLU, FLA, FAL and FPD store
                                                        // the exact text "0.00" as empty and other text as
                                                        // is, e.g. "0" stays "0"; the S-suffixed names, as
                                                        // Save writes them, are copied verbatim.
                                                        if (cMovMis.InnerText != "0.00")
                                                            cMisItem.PU = cMovMis.InnerText;
                                                        else
                                                            cMisItem.PU = "";
                                                    }
                                                    else if (cMovMis.Name == "FPUS")
                                                        cMisItem.PU = cMovMis.InnerText;
                                                    else if (cMovMis.Name == "FLU")
                                                    {
                                                        if (cMovMis.InnerText != "0.00")
                                                            cMisItem.LU = cMovMis.InnerText;
                                                        else
                                                            cMisItem.LU = "";
                                                    }
                                                    else if (cMovMis.Name == "FLUS")
                                                        cMisItem.LU = cMovMis.InnerText;
                                                    else if (cMovMis.Name == "FLA")
                                                    {
                                                        if (cMovMis.InnerText != "0.00")
                                                            cMisItem.LA = cMovMis.InnerText;
                                                        else
                                                            cMisItem.LA = "";
                                                    }
                                                    else if (cMovMis.Name == "FLAS")
                                                        cMisItem.LA = cMovMis.InnerText;
                                                    else if (cMovMis.Name == "FAL")
                                                    {
                                                        if (cMovMis.InnerText != "0.00")
                                                            cMisItem.AL = cMovMis.InnerText;
                                                        else
                                                            cMisItem.AL = "";
                                                    }
                                                    else if (cMovMis.Name == "FALS")
                                                        cMisItem.AL = cMovMis.InnerText;
                                                    else if (cMovMis.Name == "FPD")
                                                    {
                                                        if (cMovMis.InnerText != "0.00")
                                                            cMisItem.PD = cMovMis.InnerText;
                                                        else
                                                            cMisItem.PD = "";
                                                    }
                                                    else if (cMovMis.Name == "FPDS")
                                                        cMisItem.PD = cMovMis.InnerText;
                                                }
                                            }
                                        }

                                    }
                                    else if (cMovChild.Name == "Descr")
                                        cMovItem.Name = cMovChild.InnerText;
                                }
                                // ReCalc rebuilds each measurement's result from its four inputs,
                                // replacing any PD text read from the file or clearing it when no
                                // input checks as non-zero; Calc then sums those results and
                                // prices the total through EdpVoice.
                                cMovItem.ReCalc();
                                cMovItem.Calc();
                            }
                        }
                    }
                }
            }
            // The value returned is the maximum ID, not the ID of the last element read.
            nNewHandle = nMaxHandle;
        }
    }
}
