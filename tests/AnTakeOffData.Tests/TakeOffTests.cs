/*
 * Exercises the take-off model through xUnit facts: a WbsManager holds a tree of WBS nodes, a
 * price list of voices, and lines whose measures multiply factors into partial quantities. Every
 * fact builds its own manager, most through the NewPrj and Measure helpers. Each then checks
 * quantities and amounts, selection, XML export and import, JSON loading, merging, categories,
 * variables, and links to drawing entities and blocks. Nothing is shared between facts except the
 * constant Quanto XML fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using AnTakeOffData;
using Newtonsoft.Json;
using Xunit;

namespace AnTakeOffData.Tests
{
    public class TakeOffTests
    {
        /// <summary>
        /// Fixture in the Quanto XML format: two nested categories, three project variables, a WBS
        /// root with one printable child, and one voice priced 12.5. It also has one line on WBS 2
        /// with two measures, giving 2*3 plus 2*(1.5*2) = 12 units and 150 in amount.
        /// </summary>
        const string QuantoXml = @"<?xml version=""1.0"" encoding=""ISO-8859-1""?>
<QuantoDocument><QuantoData>
<Command>RECALC</Command>
<PrjCats><PrjCat ID=""5"" IDP=""0""><Descr>Strutture</Descr><Name>S</Name></PrjCat><PrjCat ID=""6"" IDP=""5""><Descr>Muri</Descr><Name>M</Name></PrjCat></PrjCats>
<PrjVars><PrjVar ID=""10"" IDP=""0"" Class=""1""><Descr>H</Descr><Name>Altezza</Name><Value Type=""5"" Val=""2.7""/></PrjVar>
<PrjVar ID=""11"" IDP=""0"" Class=""1""><Descr>N</Descr><Name>Numero</Name><Value Type=""3"" Val=""4""/></PrjVar>
<PrjVar ID=""12"" IDP=""0"" Class=""1""><Descr>T</Descr><Name>Testo</Name><Value Type=""1"" Val=""x""/></PrjVar></PrjVars>
<Wbs><WbsPrj ID=""1"" IDP=""0""><Descr>Wbs</Descr></WbsPrj><WbsPrj ID=""2"" IDP=""1""><Descr>Prj</Descr><Print>1</Print></WbsPrj></Wbs>
<QuantoEDPList><QuantoEDP ID=""3""><TarEDP>A.01</TarEDP><TarUM>m2</TarUM><Descr>Muratura</Descr><Price>12.5</Price></QuantoEDP></QuantoEDPList>
<QuantoMOVItems><QuantoMOVItem ID=""20""><Descr>Muro nord</Descr><QuantoMOVWbsPrj ID=""2""/><QuantoMOVEDPItem ID=""3""/><QuantoMOVCATItem ID=""5""/><QuantoMOVSCATItem ID=""6""/>
<QuantoMOVGItem ID=""20""><QuantoMOVMis ID=""1""><FPU>0.00</FPU><FLU>2.00</FLU><FAL>3.00</FAL></QuantoMOVMis>
<QuantoMOVMis ID=""2""><FPUS>2</FPUS><FLUS>1.5*2</FLUS></QuantoMOVMis></QuantoMOVGItem></QuantoMOVItem></QuantoMOVItems>
</QuantoData></QuantoDocument>";

        /// <summary>
        /// Builds a fresh project with the default WBS pair and two voices, A.01 at 12.5 and B.02
        /// at 3. Both are returned through out parameters so tests can attach measures to them.
        /// </summary>
        static WbsManager NewPrj(out TarVoice cWall, out TarVoice cPaint)
        {
            WbsManager cWbsMng = new WbsManager();
            cWbsMng.CreateNewWbsPrj();
            cWall = cWbsMng.AddEDP(new TarVoice { ID = 1, Code = "A.01", Descr = "Muratura", UM = "m2", Price = 12.5 });
            cPaint = cWbsMng.AddEDP(new TarVoice { ID = 2, Code = "B.02", Descr = "Tinteggiatura", UM = "m2", Price = 3 });
            return cWbsMng;
        }

        /// <summary>
        /// Factors are numbered from 1, so the i-th string goes to factor i+1. The measure is
        /// calculated first and then its line, so the line's quantity and amount reflect the new
        /// values; for example "2" and "3.5*2" give a partial of 14.
        /// </summary>
        static MisItem Measure(WbsManager cWbsMng, TarVoice cVoice, params string[] csFactors)
        {
            MisItem cMis = cWbsMng.AttachMis(cVoice);
            for (int i = 0; i < csFactors.Length; i++)
                cMis.SetValue(i + 1, csFactors[i]);
            cMis.Calc();
            cMis.MovItem.Calc();
            return cMis;
        }

        /// <summary>
        /// A GUID name keeps the files of different tests apart.
        /// </summary>
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        }

        [Fact]
        public void WbsTree()
        {
            WbsManager cWbsMng = new WbsManager();
            cWbsMng.CreateNewWbsPrj();
            // CreateNewWbsPrj is expected to make a root named Wbs and a child named Prj, with the
            // child made current.
            Assert.Equal(new[] { "Wbs", "Prj" }, cWbsMng.WbsItems.Select(o => o.Name));
            Assert.Same(cWbsMng.WbsItems[1], cWbsMng.CurWbs);
            Assert.Equal(cWbsMng.WbsItems[0].ID, cWbsMng.CurWbs.ParentID);

            // An empty name falls back to "Wbs", and the new node hangs under the node passed in.
            WbsItem cWbs = cWbsMng.AddWbs(cWbsMng.CurWbs, "");
            Assert.Equal("Wbs", cWbs.Name);
            Assert.Equal(cWbsMng.CurWbs.ID, cWbs.ParentID);
            Assert.Same(cWbs, cWbsMng.GetWbs(cWbs.ID));
            // An unknown ID returns null rather than throwing.
            Assert.Null(cWbsMng.GetWbs(999));

            // After Clear, the tree and the current node are empty, and a new project numbers its
            // nodes from 1 again.
            cWbsMng.Clear();
            Assert.Empty(cWbsMng.WbsItems);
            Assert.Null(cWbsMng.CurWbs);
            cWbsMng.CreateNewWbsPrj();
            Assert.Equal(1, cWbsMng.WbsItems[0].ID);
        }

        [Fact]
        public void PriceListVoices()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            // Adding a voice whose code is already present returns the existing instance, and the
            // count stays 2.
            Assert.Same(cWall, cWbsMng.AddEDP(new TarVoice { Code = "A.01", Price = 99 }));
            Assert.Equal(2, cWbsMng.EDP.Count);
            Assert.Same(cWall, cWbsMng.GetEDP("A.01"));
            Assert.Null(cWbsMng.GetEDP("Z.99"));

            // A long description is shortened by keeping its start and end with " ... " between
            // them, while a 330-character one is expected back unchanged.
            string csDescr = "Inizio " + string.Concat(Enumerable.Repeat("muratura in blocchi ", 40)) + "fine.";
            string csRid = new TarVoice { Descr = csDescr }.DescrRid;
            Assert.StartsWith("Inizio muratura", csRid);
            Assert.Contains(" ... ", csRid);
            Assert.EndsWith(" blocchi fine.", csRid);
            Assert.True(csRid.Length < csDescr.Length);
            string csShort = new string('x', 330);
            Assert.Equal(csShort, new TarVoice { Descr = csShort }.DescrRid);
        }

        [Fact]
        public void MeasuresGiveQuantityAndAmount()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            // 2 times 3.5*2 gives a partial of 14.
            MisItem cMis = Measure(cWbsMng, cWall, "2", "3.5*2");
            Assert.Equal("14.00", cMis.PD);

            // A second measure on the same voice in the same WBS joins the existing line instead
            // of making a new one, as the Same and Single checks show.
            MisItem cMis2 = cWbsMng.AttachMis(cWall);
            // The empty first factor and the zero second factor are expected not to zero the
            // product, so this partial is 4.
            cMis2.SetValue(1, "");
            cMis2.SetValue(2, "0");
            cMis2.SetValue(3, "4");
            MovItem cMov = cMis.MovItem;
            // After ReCalc and Calc the line holds both partials: 14 + 4 = 18, and 18 * 12.5 =
            // 225.
            cMov.ReCalc();
            cMov.Calc();
            Assert.Same(cMov, cMis2.MovItem);
            Assert.Single(cWbsMng.CurWbs.MovItems);
            Assert.Equal("4.00", cMis2.PD);
            Assert.Equal(18, cMov.Qta);
            Assert.Equal(225, cMov.Importo);
            Assert.Null(cWbsMng.AttachMis(null));

            // 3 * 1.234 = 3.702 is expected as 3.7, so the amount is rounded to two decimals.
            TarVoice cOdd = cWbsMng.AddEDP(new TarVoice { ID = 3, Code = "C.03", Price = 1.234 });
            Assert.Equal(3.7, Measure(cWbsMng, cOdd, "3").MovItem.Importo);
        }

        [Fact]
        public void FactorRules()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            MisItem cMis = cWbsMng.AttachMis(cWall);
            // A measure with no factors is not valid, and its Calc returns an empty string.
            Assert.False(cMis.IsValid());
            Assert.Equal("", cMis.Calc());

            // Values are trimmed before they are stored.
            cMis.SetValue(1, " 3 ");
            Assert.Equal("3", cMis.GetValueSt(1));
            Assert.Equal(3, cMis.GetValue(1));
            Assert.True(cMis.IsValid());

            // Text in braces fails Check and counts as 0. A value starting with ! passes Check but
            // also counts as 0, and a malformed expression fails and has its stored text emptied.
            cMis.SetValue(2, "{nota}");
            Assert.False(cMis.Check(2));
            Assert.Equal(0, cMis.GetValue(2));
            cMis.SetValue(3, "!2");
            Assert.True(cMis.Check(3));
            Assert.Equal(0, cMis.GetValue(3));
            cMis.SetValue(4, "2*(");
            Assert.False(cMis.Check(4));
            Assert.Equal("", cMis.GetValueSt(4));
            // Only factor 1 contributes, so the zero factors are expected to be skipped rather
            // than multiplied in, giving 3.00.
            Assert.Equal("3.00", cMis.Calc());

            // Valid factor indices run from 1 to 4; 0 and 5 throw.
            Assert.Throws<Exception>(() => cMis.SetValue(5, "1"));
            Assert.Throws<Exception>(() => cMis.GetValue(0));
            Assert.Throws<Exception>(() => cMis.GetValueSt(5));
            Assert.Throws<Exception>(() => cMis.Check(5));
        }

        [Fact]
        public void TotalsPerWbsAndPerVoice()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            WbsItem cPrj = cWbsMng.CurWbs;
            // Prj gets 2*7 = 14 of A.01 (175) and 10 of B.02 (30), for 205.
            Measure(cWbsMng, cWall, "2", "7");
            Measure(cWbsMng, cPaint, "10");
            // Making the new node current sends the next measure there: 4 * 12.5 = 50.
            cWbsMng.CurWbs = cWbsMng.AddWbs(cPrj, "Piano 1");
            Measure(cWbsMng, cWall, "4");

            // Calc on the manager returns the grand total, 255, and leaves each node's own total
            // in Value.
            Assert.Equal(255, cWbsMng.Calc());
            Assert.Equal(205, cPrj.Value);
            Assert.Equal(50, cWbsMng.CurWbs.Value);
            // Per-voice totals cross WBS nodes: 14 + 4 = 18, worth 225.
            cWbsMng.Calc(cWall, out double dQta, out double dImporto);
            Assert.Equal(18, dQta);
            Assert.Equal(225, dImporto);

            // EDPItems gives one summary line per voice, here A.01 then B.02, and their amounts
            // add up to the grand total.
            List<MovItem> cSummary = cWbsMng.EDPItems.ToList();
            Assert.Equal(new[] { "A.01", "B.02" }, cSummary.Select(o => o.Art));
            Assert.Equal(new[] { 18.0, 10.0 }, cSummary.Select(o => o.Qta));
            Assert.Equal(255, cSummary.Sum(o => o.Importo));
        }

        [Fact]
        public void ExportSelectedWritesOnlySelection()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            MisItem cMis = Measure(cWbsMng, cWall, "2");
            Measure(cWbsMng, cPaint, "3");
            // Selecting a line also marks its voice and its WBS node, but leaves the other voice
            // unmarked.
            cWbsMng.SetupSelection(cMis.MovItem);
            Assert.True(cMis.MovItem.Selected && cWall.Selected && cWbsMng.CurWbs.Selected);
            Assert.False(cPaint.Selected);

            string csPath = TempFile();
            // With bSelected, the file holds only the selected node, voice and line.
            Assert.True(Export.Save(cWbsMng, csPath, bSelected: true));
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(csPath);
            Assert.Equal(1, xDoc.GetElementsByTagName("WbsPrj").Count);
            Assert.Equal("A.01", xDoc.GetElementsByTagName("TarEDP").Cast<XmlNode>().Single().InnerText);
            Assert.Equal(1, xDoc.GetElementsByTagName("QuantoMOVItem").Count);

            // Unselect clears the flags on line, voice and node together, and a null line throws.
            cWbsMng.Unselect();
            Assert.False(cMis.MovItem.Selected || cWall.Selected || cWbsMng.CurWbs.Selected);
            Assert.Throws<Exception>(() => cWbsMng.SetupSelection(null));
        }

        [Fact]
        public void ExportThenImportKeepsTheProject()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            // 175 + 30 = 205; the empty Lotto 2 node adds nothing.
            Measure(cWbsMng, cWall, "2", "3.5*2");
            Measure(cWbsMng, cPaint, "10");
            cWbsMng.AddWbs(cWbsMng.CurWbs, "Lotto 2");
            cWbsMng.Calc();
            string csPath = TempFile();
            Assert.True(Export.Save(cWbsMng, csPath));

            WbsManager cRead = new WbsManager();
            // Reading the file into a new manager restores the same total and voice codes, and the
            // second factor keeps its expression text in LU.
            Assert.True(new Import().ImportXml(cRead, csPath));
            Assert.Equal(205, cRead.Calc());
            Assert.Equal(new[] { "A.01", "B.02" }, cRead.EDP.Select(o => o.Code));
            Assert.Equal("3.5*2", cRead.GetWbs(2).MovItems[0].Measures[0].LU);
            // NewHandle is expected not to be the ID of any node after import.
            Assert.Null(cRead.GetWbs(cRead.NewHandle));
            Measure(cWbsMng, cPaint, "1");
            // Appending the file into a project that already has lines must not leave a line in
            // the current node carrying the NewHandle ID.
            Assert.True(new Import().ImportXml(cWbsMng, csPath, bAppend: true));
            Assert.Null(cWbsMng.CurWbs.MovItems.Find(o => o.ID == cWbsMng.NewHandle));

            // The path runs under an existing file, so Save is expected to return false and set
            // the static LastError.
            Assert.False(Export.Save(cWbsMng, Path.Combine(csPath, "missing", "out.xml")));
            Assert.False(string.IsNullOrEmpty(Export.LastError));
        }

        [Fact]
        public void ImportQuantoXml()
        {
            WbsManager cWbsMng = new WbsManager();
            Import cImport = new Import();
            byte[] cBytes = Encoding.UTF8.GetBytes(QuantoXml);
            // The byte overload takes the XML content directly, yet still needs a file name, as
            // ImportRefusesBadInput shows.
            Assert.True(cImport.ImportXml(cWbsMng, "prj.xml", cBytes));

            Assert.Equal("RECALC", cWbsMng.Command);
            // A category's Name comes from the XML Descr element and its Descr from Name, so the
            // child reads "Muri" here and the line's category Descr reads "S" below.
            Assert.Equal("Muri", cWbsMng.CatItems.Single().CatItems.Single().Name);
            Assert.Equal(2.7, cWbsMng.VarItems[0].ValueDbl);
            Assert.Equal(VarItem.eType.Double, cWbsMng.VarItems[0].TypeVar);
            Assert.Equal(4, cWbsMng.VarItems[1].ValueInt);
            Assert.Equal("x", cWbsMng.VarItems[2].ValueStr);
            // Only the WBS with a Print element of 1 is printable; the root has no Print element.
            Assert.True(cWbsMng.GetWbs(2).Print);
            Assert.False(cWbsMng.GetWbs(1).Print);

            MovItem cMov = cWbsMng.GetWbs(2).MovItems.Single();
            Assert.Equal("Muro nord", cMov.Name);
            Assert.Equal("S", cMov.Cat.Descr);
            Assert.Equal("M", cMov.SubCat.Descr);
            // A factor written as 0.00 comes back empty. Both measures give 6.00, 2*3 and
            // 2*(1.5*2), and 12 * 12.5 = 150.
            Assert.Equal("", cMov.Measures[0].PU);
            Assert.Equal(new[] { "6.00", "6.00" }, cMov.Measures.Select(o => o.PD));
            Assert.Equal(150, cMov.Importo);
            Assert.Equal(150, cWbsMng.Calc());

            // Appending adds a second copy, doubling the total to 300. Importing without append
            // replaces the project, so the total returns to 150.
            Assert.True(cImport.ImportXml(cWbsMng, "prj.xml", cBytes, bAppend: true));
            Assert.Equal(300, cWbsMng.Calc());
            Assert.True(cImport.ImportXml(cWbsMng, "prj.xml", cBytes));
            Assert.Equal(150, cWbsMng.Calc());
        }

        [Fact]
        public void ImportRefusesBadInput()
        {
            Import cImport = new Import();
            byte[] cBytes = Encoding.UTF8.GetBytes(QuantoXml);
            // Each rejected call returns false and sets LastError on the Import instance.
            Assert.False(cImport.ImportXml(null, "prj.xml", cBytes));
            Assert.Equal("Invalid Wbs instance", cImport.LastError);
            Assert.False(cImport.ImportXml(new WbsManager(), "", cBytes));
            Assert.Equal("Invalid File name", cImport.LastError);
            // The path overload also fails for an empty name.
            Assert.False(cImport.ImportXml(new WbsManager(), "", false));
            WbsManager cKept = NewPrj(out _, out _);
            // Content that is not XML fails in both overloads, and the existing project keeps its
            // two WBS nodes.
            Assert.False(cImport.ImportXml(cKept, "prj.xml", Encoding.UTF8.GetBytes("not xml")));
            string csPath = TempFile();
            File.WriteAllText(csPath, "not xml");
            Assert.False(cImport.ImportXml(cKept, csPath));
            Assert.Equal(2, cKept.WbsItems.Count);
        }

        [Fact]
        public void LoadSavedJsonProject()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            Measure(cWbsMng, cWall, "2", "3.5*2");
            Measure(cWbsMng, cPaint, "10");
            string csPath = TempFile();
            // References are preserved so that lines and the price list still share the same voice
            // instances after loading.
            File.WriteAllText(csPath, JsonConvert.SerializeObject(cWbsMng,
                new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects }));

            // LoadFromFile rebuilds the project with total 205 and current node Prj. The line's
            // voice is the same object as EDP[0], and the A.01 summary is 14 * 12.5 = 175.
            WbsManager cLoaded = WbsManager.LoadFromFile(csPath);
            Assert.Equal(205, cLoaded.Calc());
            Assert.Equal("Prj", cLoaded.CurWbs.Name);
            MovItem cMov = cLoaded.CurWbs.MovItems[0];
            Assert.Same(cLoaded.EDP[0], cMov.EdpVoice);
            Assert.Equal("3.5*2", cMov.Measures[0].LU);
            Assert.Equal(175, cLoaded.EDPItems.First().Importo);
        }

        /// <summary>
        /// A project worth 270: A.01 at 2*9 = 18 times 12.5 (225), and B.02 at 15 times 3 (45).
        /// </summary>
        static WbsManager PricedPrj()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            Measure(cWbsMng, cWall, "2", "9");
            Measure(cWbsMng, cPaint, "15");
            return cWbsMng;
        }

        [Fact]
        public void MergeSharesVoicesByCode()
        {
            WbsManager cWbsMng = PricedPrj();
            WbsItem cLot = cWbsMng.AddWbs(cWbsMng.CurWbs, "Lotto 2");
            WbsManager cOther = PricedPrj();
            WbsItem cOtherRoot = cOther.WbsItems[0];
            // Merging hangs the other root under cLot and keeps all node IDs distinct. Voices are
            // matched by code, so there are still two, A.01 sums 18 + 18 = 36, and the total is 2
            // * 270 = 540.
            Assert.True(cWbsMng.Merge(cLot, cOther));
            Assert.Equal(cLot.ID, cOtherRoot.ParentID);
            Assert.Equal(cWbsMng.WbsItems.Count, cWbsMng.WbsItems.Select(o => o.ID).Distinct().Count());
            Assert.Equal(540, cWbsMng.Calc());
            Assert.Equal(540, cWbsMng.EDPItems.Sum(o => o.Importo));
            cWbsMng.Calc(cWbsMng.GetEDP("A.01"), out double dQta, out _);
            Assert.Equal(36, dQta);
            Assert.Equal(2, cWbsMng.EDP.Count);

            WbsManager cModMng = PricedPrj();
            // MergeModule puts the other project's two lines into a named module of the current
            // node. Those lines report that node as their Wbs, the node ends up with four distinct
            // line IDs, and voices again stay at two.
            Assert.True(cModMng.MergeModule("Modulo A", cModMng.CurWbs, PricedPrj()));
            ModuleItem cModule = cModMng.CurWbs.GetModule("Modulo A");
            Assert.Equal(2, cModule.MovItems.Count);
            Assert.Equal(4, cModMng.CurWbs.MovItems.Select(o => o.ID).Distinct().Count());
            Assert.All(cModule.MovItems, o => Assert.Same(cModMng.CurWbs, o.Wbs));
            Assert.Equal(540, cModMng.Calc());
            Assert.Equal(540, cModMng.EDPItems.Sum(o => o.Importo));
            Assert.Equal(2, cModMng.EDP.Count);
        }

        [Fact]
        public void TechniquesFromNamedLines()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out TarVoice cPaint);
            Measure(cWbsMng, cWall, "2");
            MisItem cMis = Measure(cWbsMng, cPaint, "3");
            // Naming the line "@TEC001" makes TechniquesProcess produce one TechniqueFacadeFE
            // bound to that line, whose Code is the name without the @.
            cMis.MovItem.Name = "@TEC001";
            cWbsMng.TechniquesProcess();
            TechniqueItem cTec = Assert.IsType<TechniqueFacadeFE>(cWbsMng.TechniqueItems.Single());
            Assert.Same(cMis.MovItem, cTec.Mov);
            Assert.Equal("TEC001", cTec.Code());
        }

        [Fact]
        public void CategoriesAndVariables()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            // A category whose parent ID is unknown or whose own ID is 0 is not added. That leaves
            // only Strutture, with its one child Muri.
            cWbsMng.AddCat(0, 5, "Strutture", "S");
            cWbsMng.AddCat(5, 6, "Muri", "M");
            cWbsMng.AddCat(9, 7, "Orfana", "O");
            cWbsMng.AddCat(0, 0, "Vuota", "V");
            Assert.Equal("Muri", cWbsMng.CatItems.Single().CatItems.Single().Name);

            // Variables nest by parent ID like categories, and an unknown parent or a 0 ID returns
            // null. The four rejected additions, two categories and two variables, account for the
            // four log entries.
            VarItem cStr = cWbsMng.AddVar(0, 10, "L", "Lunghezza", 1);
            cStr.TypeVar = VarItem.eType.String;
            cStr.ValueStr = "3";
            VarItem cDbl = cWbsMng.AddVar(10, 11, "H", "Altezza", 1);
            cDbl.TypeVar = VarItem.eType.Double;
            cDbl.ValueDbl = 2.5;
            VarItem cInt = cWbsMng.AddVar(0, 12, "N", "Numero", 1);
            cInt.TypeVar = VarItem.eType.Int;
            cInt.ValueInt = 4;
            Assert.Same(cDbl, cWbsMng.VarItems[0].VarItems.Single());
            Assert.Null(cWbsMng.AddVar(99, 13, "X", "Orfana", 1));
            Assert.Null(cWbsMng.AddVar(0, 0, "Y", "Vuota", 1));
            Assert.Equal(4, cWbsMng.Log.Count);

            // Factors linked to variables take their typed values, including the string "3": 3 *
            // 2.5 * 4 = 30.00.
            MisItem cMis = cWbsMng.AttachMis(cWall);
            cMis.SetVar(1, cStr);
            cMis.SetVar(2, cDbl);
            cMis.SetVar(3, cInt);
            Assert.Equal("30.00", cMis.Calc());
            Assert.Throws<Exception>(() => cMis.SetVar(5, cStr));
        }

        [Fact]
        public void EntityLinksAndReactors()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            // PU stays empty and LU is 5.
            MisItem cMis = Measure(cWbsMng, cWall, "", "5");
            object cEnt = new object();
            // After an object is linked to factor 2, UpdateSubItem with that object rewrites LU to
            // 8. An unlinked object changes nothing, and factor 1 stays empty.
            cMis.SetObject(2, cEnt, EntModeCalc.Linear);
            Assert.Same(cEnt, cMis.GetObject(2));
            Assert.Null(cMis.GetObject(1));
            Assert.Throws<Exception>(() => cMis.SetObject(5, cEnt, EntModeCalc.Linear));
            cMis.UpdateSubItem("8", cEnt);
            cMis.UpdateSubItem("9", new object());
            Assert.Equal("8", cMis.LU);
            Assert.Equal("", cMis.PU);

            object cSender = null;
            AcadEventArgs cArgs = null;
            cWbsMng.UpdateFromReactor += (s, e) => { cSender = s; cArgs = e; };
            // A reactor ties the entity to the measure. ReactorUpdate returns false for an unknown
            // object; for a known one it raises UpdateFromReactor with the measure as sender and
            // the entity and mode in the arguments.
            cWbsMng.AddReactor(new TakeOffReactorElem { EntDBObject = cEnt, EntMisItem = cMis, ModeCalc = EntModeCalc.Area });
            Assert.False(cWbsMng.ReactorUpdate(new object()));
            Assert.True(cWbsMng.ReactorUpdate(cEnt));
            Assert.Same(cMis, cSender);
            Assert.Same(cEnt, cArgs.EntDBObject);
            Assert.Equal(EntModeCalc.Area, cArgs.ModeCalc);
        }

        [Fact]
        public void BlockCountsFollowInsertsAndErases()
        {
            WbsManager cWbsMng = NewPrj(out TarVoice cWall, out _);
            // LU is 2 and PU is empty.
            MisItem cMis = Measure(cWbsMng, cWall, "", "2");
            IntPtr nBlock = new IntPtr(42);
            // A block insert count sets PU: 3 * 2 = 6, and 6 * 12.5 = 75.
            cMis.UpdateBlockInsert(3, nBlock);
            Assert.Equal(75, cMis.MovItem.Importo);

            // A count for another block handle leaves PU alone, while a count for the same handle
            // replaces it: 2 * 2 * 12.5 = 50.
            cWbsMng.UpdateBlocks(5, new IntPtr(7));
            Assert.Equal("3", cMis.PU);
            cWbsMng.UpdateBlocks(2, nBlock);
            Assert.Equal(50, cMis.MovItem.Importo);

            // Each erase lowers the count by one. At zero, PU becomes empty and the link is
            // dropped, and the empty factor no longer multiplies, so 2 * 12.5 = 25.
            cWbsMng.EraseBlocks(nBlock);
            Assert.Equal("1", cMis.PU);
            cWbsMng.EraseBlocks(nBlock);
            Assert.Equal("", cMis.PU);
            Assert.Null(cMis.GetObject(1));
            Assert.Equal(25, cMis.MovItem.Importo);
        }
    }
}
