/*
 * Writes a WbsManager to an XML file with three sections under QuantoDocument/QuantoData: WBS
 * entries, price voices, and movements with their measurements. The optional selection filter is
 * applied per list through each object's own Selected flag. Numbers are rounded with the digit
 * counts in WDec and written with invariant culture, while measurement inputs are copied as their
 * raw text. Errors are reported by a false return and the static LastError, which a later success
 * leaves unchanged.
 */
using System;
using System.Xml;
using System.Globalization;
namespace AnTakeOffData
{
    public class Export
    {
        public static string LastError { get; private set; }
        /// <summary>
        /// bSelected false writes everything; true keeps only objects flagged Selected.
        /// csLocalFolderPath is handed to XmlDocument.Save, so it names the output file itself.
        /// </summary>
        public static bool Save(WbsManager cWbsMng, string csLocalFolderPath, bool bSelected = false)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                XmlDeclaration xDecl = xDoc.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
                XmlElement xRoot = xDoc.CreateElement("QuantoDocument");

                // DocumentElement is still null here, so InsertBefore appends the declaration, and
                // the root added next follows it.
                xDoc.InsertBefore(xDecl, xDoc.DocumentElement);
                xDoc.AppendChild(xRoot);

                XmlElement xData = xDoc.CreateElement("QuantoData");
                xRoot.AppendChild(xData);

                XmlElement xWbs = xDoc.CreateElement("Wbs");
                xData.AppendChild(xWbs);

                XmlElement xQuantoEdp;
                // Each entry keeps its ID and parent ID as attributes, which Import reads back as
                // ID and IDP to rebuild the tree and to link movements; the entry's Name goes out
                // as Descr.
                foreach (WbsItem wItem in cWbsMng.WbsItems)
                {
                    if (bSelected == true && wItem.Selected == false)
                        continue;

                    XmlElement xQuantoWbsPrj = xDoc.CreateElement("WbsPrj");
                    xQuantoWbsPrj.SetAttribute("ID", wItem.ID.ToString());
                    xQuantoWbsPrj.SetAttribute("IDP", wItem.ParentID.ToString());
                    xQuantoWbsPrj.SetAttribute("Guid", wItem.Guid.ToString());

                    XmlElement xQuantoWbsPrjDescr = xDoc.CreateElement("Descr");
                    xQuantoWbsPrjDescr.InnerText = wItem.Name;
                    xQuantoWbsPrj.AppendChild(xQuantoWbsPrjDescr);

                    XmlElement xQuantoWbsPrjValue = xDoc.CreateElement("Value");
                    // Rounded to WDec.Imp digits; with 2 digits a value of 12.3456 is written as
                    // "12.35", always with '.' whatever the thread culture.
                    xQuantoWbsPrjValue.InnerText = ((Math.Round(wItem.Value, WDec.Imp)).ToString(CultureInfo.InvariantCulture));

                    xQuantoWbsPrj.AppendChild(xQuantoWbsPrjValue);

                    xWbs.AppendChild(xQuantoWbsPrj);
                }

                // Voices carry their ID as an attribute, which movements reference through
                // QuantoMOVEDPItem.
                xQuantoEdp = xDoc.CreateElement("QuantoEDPList");
                xData.AppendChild(xQuantoEdp);

                foreach (TarVoice edpItem in cWbsMng.EDP)
                {
                    if (bSelected == true && edpItem.Selected == false)
                        continue;


                    XmlElement xQuantoEDP = xDoc.CreateElement("QuantoEDP");
                    xQuantoEDP.SetAttribute("ID", (edpItem.ID).ToString());

                    XmlElement xQuantoEDPCode = xDoc.CreateElement("TarEDP");
                    xQuantoEDPCode.InnerText = edpItem.Code;
                    xQuantoEDP.AppendChild(xQuantoEDPCode);

                    xQuantoEDPCode = xDoc.CreateElement("TarUM");
                    xQuantoEDPCode.InnerText = edpItem.UM;
                    xQuantoEDP.AppendChild(xQuantoEDPCode);

                    xQuantoEDPCode = xDoc.CreateElement("Descr");
                    xQuantoEDPCode.InnerText = edpItem.Descr;
                    xQuantoEDP.AppendChild(xQuantoEDPCode);

                    xQuantoEDPCode = xDoc.CreateElement("Price");
                    xQuantoEDPCode.InnerText = (Math.Round(edpItem.Price, WDec.Imp)).ToString(CultureInfo.InvariantCulture);
                    xQuantoEDP.AppendChild(xQuantoEDPCode);

                    xQuantoEDPCode = xDoc.CreateElement("Steel");
                    // Steel is written as the constant "0" for every voice.
                    xQuantoEDPCode.InnerText = "0";
                    xQuantoEDP.AppendChild(xQuantoEDPCode);

                    xQuantoEdp.AppendChild(xQuantoEDP);
                }

                XmlElement xQuantoMovItems = xDoc.CreateElement("QuantoMOVItems");
                xData.AppendChild(xQuantoMovItems);

                // Movements are gathered from every WBS entry and filtered only by their own
                // Selected flag, so a selected movement under an unselected WBS entry is still
                // written.
                foreach (WbsItem wItem in cWbsMng.WbsItems)
                {
                    foreach (MovItem mItem in wItem.MovItems)
                    {
                        if (bSelected == true && mItem.Selected == false)
                            continue;

                        XmlElement xQuantoMov = xDoc.CreateElement("QuantoMOVItem");
                        xQuantoMov.SetAttribute("ID", mItem.ID.ToString());

                        XmlElement xQuantoMovWbs = xDoc.CreateElement("QuantoMOVWbsPrj");
                        // Wbs and EdpVoice must both be set; a null one raises an exception that
                        // ends the save with false.
                        xQuantoMovWbs.SetAttribute("ID", mItem.Wbs.ID.ToString());
                        xQuantoMov.AppendChild(xQuantoMovWbs);

                        xQuantoMovWbs = xDoc.CreateElement("QuantoMOVEDPItem");
                        xQuantoMovWbs.SetAttribute("ID", mItem.EdpVoice.ID.ToString());
                        xQuantoMov.AppendChild(xQuantoMovWbs);

                        // Value holds the amount rounded to WDec.Imp digits and Qta the quantity
                        // rounded to WDec.Qta digits, as last computed by MovItem.Calc; nothing is
                        // recalculated here.
                        xQuantoMovWbs = xDoc.CreateElement("Value");
                        xQuantoMovWbs.InnerText = (Math.Round(mItem.Importo, WDec.Imp)).ToString(CultureInfo.InvariantCulture);
                        xQuantoMov.AppendChild(xQuantoMovWbs);

                        xQuantoMovWbs = xDoc.CreateElement("Qta");
                        xQuantoMovWbs.InnerText = (Math.Round(mItem.Qta, WDec.Qta)).ToString(CultureInfo.InvariantCulture);
                        xQuantoMov.AppendChild(xQuantoMovWbs);

                        // The measurement group reuses the movement ID as its own ID.
                        XmlElement xQuantoMovMGroup = xDoc.CreateElement("QuantoMOVGItem");
                        xQuantoMovMGroup.SetAttribute("ID", mItem.ID.ToString());
                        xQuantoMov.AppendChild(xQuantoMovMGroup);

                        // Inputs and result go out as their stored expression text under the
                        // S-suffixed names, which Import copies back verbatim; the order written
                        // is PU, LU, LA, AL, PD.
                        foreach (MisItem mIt in mItem.Measures)
                        {
                            XmlElement xQuantoMovMis = xDoc.CreateElement("QuantoMOVMis");
                            xQuantoMovMis.SetAttribute("ID", mIt.ID.ToString());
                            xQuantoMovMGroup.AppendChild(xQuantoMovMis);


                            xQuantoMovWbs = xDoc.CreateElement("Descr");
                            xQuantoMovWbs.InnerText = mIt.Descr;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);

                            xQuantoMovWbs = xDoc.CreateElement("FPUS");
                            xQuantoMovWbs.InnerText = mIt.PU;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);

                            xQuantoMovWbs = xDoc.CreateElement("FLUS");
                            xQuantoMovWbs.InnerText = mIt.LU;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);

                            xQuantoMovWbs = xDoc.CreateElement("FLAS");
                            xQuantoMovWbs.InnerText = mIt.LA;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);

                            xQuantoMovWbs = xDoc.CreateElement("FALS");
                            xQuantoMovWbs.InnerText = mIt.AL;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);

                            xQuantoMovWbs = xDoc.CreateElement("FPDS");
                            xQuantoMovWbs.InnerText = mIt.PD;
                            xQuantoMovMis.AppendChild(xQuantoMovWbs);
                        }
                        xQuantoMovItems.AppendChild(xQuantoMov);

                    }
                }


                // The file is written only after the whole tree is built, so an exception while
                // building leaves the target path untouched.
                xDoc.Save(csLocalFolderPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from Save, becomes a false return with its message
                // in LastError.
                LastError = ex.Message;
                return false;
            }
        }
    }
}
