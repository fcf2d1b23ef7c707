/*
 * Priced line that adds up the results of its measurements into a quantity and an amount, taking
 * code, description, unit and unit price from its linked TarVoice. Measurements are created
 * through AddMeasure so each keeps a link back here, and block updates are passed on to every
 * measurement.
 */
using System;
using System.Collections.Generic;

namespace AnTakeOffData
{
    public class MovItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public TarVoice EdpVoice;

        public List<MisItem> Measures;
        public List<VarItem> Vars;

        public MovItem()
        {
            Name = "";
            Measures = new List<MisItem>();
            Vars = new List<VarItem>();
        }
        public MovItem(int nID) 
        { 
            ID = nID;
            Name = "";
            Measures = new List<MisItem>();
            Vars = new List<VarItem>();
        }
        /// <summary>
        /// Art, Descr, Um and Price all read through EdpVoice, so it must be set before any of them
        /// or Calc is used.
        /// </summary>
        public string Art { get { return EdpVoice.Code; } }
        public string Descr { get { return EdpVoice.Descr; } }
        public string Um { get { return EdpVoice.UM; } }
        public double Qta { get; set; }
        public double Price { get 
            {
                return EdpVoice.Price;
            } 
        }
        public double Importo { get; set; }
        public WbsItem Wbs { get; set; }

        public bool Selected { get; set; }
        public CatItem Cat { get; set; }
        public CatItem SubCat { get; set; }

        public MisItem AddMeasure()
        {
            MisItem cMisItem = new MisItem(this);
            Measures.Add(cMisItem);
            return cMisItem;
        }
        /// <summary>
        /// Qta sums the result slot of each measurement whose result text checks as present and
        /// non-zero; Check also refreshes m_dVal, which is read right after it. Example: results 7
        /// and 3 with Price 2.5 give Qta 10 and Importo 25. Results are not recomputed here, so
        /// call ReCalc first when inputs have changed.
        /// </summary>
        public bool Calc()
        {
            Qta = 0;
            foreach (MisItem misItem in Measures)
            {
                if(misItem.MisPD.Check()==true)
                
                    Qta += misItem.MisPD.m_dVal;
            }
            Importo =(Math.Round(Qta * Price, WDec.Imp));
            return true;
        }

        public void ReCalc()
        {
            foreach (MisItem misItem in Measures)
            {
                misItem.Calc();
            }
        }

        /// <summary>
        /// Compares by reference, since MisItem does not override Equals.
        /// </summary>
        public bool Own(MisItem cMisItem)
        {
            foreach(MisItem misItem in Measures)
            {
                if(misItem.Equals(cMisItem))
                {
                    return true;
                }
            }
            return false;
        }

        public void UpdateBlocks(int nCount, IntPtr oldIdPtr)
        {
            foreach (MisItem misItem in Measures)
            {
                misItem.UpdateBlocks(nCount, oldIdPtr);
            }
        }
        public void EraseBlocks(IntPtr nPtr)
        {
            foreach (MisItem misItem in Measures)
            {
                misItem.EraseBlocks(nPtr);
            }
        }
    }
}
