/*
 * Builds a project with two priced items and one measurement each, then prints each item's
 * quantity and amount and the total. It saves the project to XML and reads it back into a new
 * manager to print the total again; a failed save or load returns 1.
 */
using System;
using AnTakeOffData;

// The first argument sets the output path; with no arguments, "out.xml" is used.
string csPath = args.Length > 0 ? args[0] : "out.xml";

WbsManager cWbsMng = new WbsManager();
cWbsMng.CreateNewWbsPrj();
TarVoice cWall = cWbsMng.AddEDP(new TarVoice { ID = 1, Code = "A.01", Descr = "Muratura in blocchi", UM = "m2", Price = 12.5 });
TarVoice cPaint = cWbsMng.AddEDP(new TarVoice { ID = 2, Code = "B.02", Descr = "Tinteggiatura", UM = "m2", Price = 3 });

MisItem cMis = cWbsMng.AttachMis(cWall);
cMis.SetValue(1, "2");
cMis.SetValue(2, "3.5*2");
cMis.Calc();
cMis.MovItem.Calc();

cMis = cWbsMng.AttachMis(cPaint);
cMis.SetValue(2, "4");
cMis.SetValue(4, "2.5");
cMis.Calc();
cMis.MovItem.Calc();

double dTot = cWbsMng.Calc();
foreach (MovItem cMov in cWbsMng.EDPItems)
    Console.WriteLine($"{cMov.Art}\tQta {cMov.Qta}\tImporto {cMov.Importo}");
Console.WriteLine($"Totale {dTot}");

if (!Export.Save(cWbsMng, csPath))
{
    Console.WriteLine("Export failed: " + Export.LastError);
    return 1;
}
Console.WriteLine("Saved " + csPath);

// No CreateNewWbsPrj call is made on this manager, so the second total is computed from what the
// import loaded.
WbsManager cRead = new WbsManager();
Import cImport = new Import();
if (!cImport.ImportXml(cRead, csPath))
{
    Console.WriteLine("Import failed: " + cImport.LastError);
    return 1;
}
Console.WriteLine($"Totale dopo import {cRead.Calc()}");
return 0;
