/*
 * Models one measurement line as four input slots and one result slot, each a MisSmartItem holding
 * an expression string evaluated with NCalc. Slots are addressed by index 1 to 4 in the order PU,
 * LU, AL, LA; the result PD is the rounded product of the inputs, with empty or zero inputs
 * counted as 1. Slots can be bound to an external object with a ModeCalc, and the block methods
 * keep slot 1 as a count of such objects. Each block method recalculates the measurement and then
 * its parent MovItem.
 */
using System;
using System.Globalization;

namespace AnTakeOffData
{
    public class MisItem
    {
        /// <summary>
        /// The parent is used by the block methods to recalculate the owning movement;
        /// MovItem.AddMeasure supplies it.
        /// </summary>
        public MisItem(MovItem cParent)
        {
            MovItem = cParent;
            Descr = "";
        }
        public int ID { get; set; }
        public string Descr { get; set; }
        /// <summary>
        /// The two-letter text properties read and write the ValueSt of the matching slot; the
        /// V-suffixed ones are write-only and set the slot's Var.
        /// </summary>
        public string PU { get { return MisPU.ValueSt; } set { MisPU.ValueSt = value; } }

        public string LU { get { return MisLU.ValueSt; } set { MisLU.ValueSt = value; } }

        public string AL { get { return MisAL.ValueSt; } set { MisAL.ValueSt = value; } }
        public string LA { get { return MisLA.ValueSt; } set { MisLA.ValueSt = value; } }


        public string PD { get { return MisPD.ValueSt; } set { MisPD.ValueSt = value; } }
        public VarItem PUV { set { MisPU.Var = value; } }
        public VarItem LUV { set { MisLU.Var = value; } }
        public VarItem ALV { set { MisAL.Var = value; } }
        public VarItem LAV { set { MisLA.Var = value; } }

        /// <summary>
        /// Returns the new result text. When no input checks as present and non-zero, the result is
        /// cleared to 0 and "". Example: PU "2", LU "3.5", others empty give Values 2, 3.5, 0, 0, a
        /// product of 2*3.5*1*1 = 7, rounded to WDec.Pd digits and formatted with WDec.SQta as
        /// "7.00".
        /// </summary>
        public string Calc()
        {
            if(MisPU.Check()== false && MisLU.Check()== false && MisAL.Check()==false && MisLA.Check()==false)
            {
                MisPD.Value = 0;
                MisPD.ValueSt = "";
                return "";
            }
            var dRes = Math.Round(CalcProduct(MisPU.Value, MisLU.Value, MisAL.Value, MisLA.Value), WDec.Pd);
            // Setting Value only fills m_dVal; the text stored next is what MovItem.Calc later
            // evaluates through Check.
            MisPD.Value = dRes;
            var csTmp = string.Format(WDec.SQta, dRes);
            MisPD.ValueSt = csTmp;
            return csTmp;
        }

        /// <summary>
        /// Zeros become 1 so an empty or zero slot drops out of the product instead of zeroing it;
        /// with all four zero the product is 1.
        /// </summary>
        double CalcProduct(double dPU, double dLU, double dAL, double dLA)
        {
            if (dPU == 0)
                dPU = 1;
            if (dLU == 0)
                dLU = 1;
            if (dAL == 0)
                dAL = 1;
            if (dLA == 0)
                dLA = 1;

            return dPU*dLU*dAL*dLA;
  
        }
        /// <summary>
        /// Assigns the variable to slot nIndex, then copies its current value as text into that
        /// slot, doubles with invariant culture; Calc is not called. An index outside 1 to 4 throws
        /// before anything is set.
        /// </summary>
        public void SetVar(int nIndex, VarItem varItem)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        PUV = varItem;
                        break;
                    }
                case 2:
                    {
                        LUV = varItem;
                        break;
                    }
                case 3:
                    {
                        ALV = varItem;
                        break;
                    }
                case 4:
                    {
                        LAV = varItem;
                        break;
                    }
                default:
                    {
                        throw (new Exception("Error in SetValue index"));
                    }
            }
            if (varItem.TypeVar == VarItem.eType.Double)
                SetValue(nIndex, varItem.ValueDbl.ToString(CultureInfo.InvariantCulture));
            else if (varItem.TypeVar == VarItem.eType.Int)
                SetValue(nIndex, varItem.ValueInt.ToString());
            else
                SetValue(nIndex, varItem.ValueStr.ToString());
        }
        /// <summary>
        /// Replaces the text of slot nIndex without recalculating; call Calc afterwards for the
        /// result to follow. Indexes outside 1 to 4 throw.
        /// </summary>
        public void SetValue(int nIndex, string editingValue)
        {
            switch(nIndex)
            {
                case 1:
                    {
                        PU = editingValue;
                      break;
                    }
                case 2:
                    {
                        LU = editingValue;
                        break;
                    }
                case 3:
                    {
                        AL = editingValue;
                        break;
                    }
                case 4:
                    {
                        LA = editingValue;
                        break;
                    }
                default:
                    {
                        throw (new Exception("Error in SetValue index"));
                    }
            }
        }

        /// <summary>
        /// Evaluates the slot's text now through MisSmartItem.Value rather than returning a stored
        /// number, so an empty slot gives 0 and a failed evaluation gives 1.
        /// </summary>
        public double GetValue(int nIndex)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        return MisPU.Value;
                    }
                case 2:
                    {
                        return MisLU.Value;
                    }
                case 3:
                    {
                        return MisAL.Value;
                    }
                case 4:
                    {
                        return MisLA.Value;
                    }
                default:
                    {
                        throw (new Exception("Error in GetValue index"));
                    }
            }
        }

        public bool Check(int nIndex)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        return MisPU.Check();
                    }
                case 2:
                    {
                        return MisLU.Check();
                    }
                case 3:
                    {
                        return MisAL.Check();
                    }
                case 4:
                    {
                        return MisLA.Check();
                    }
                default:
                    {
                        throw (new Exception("Error in GetValue index"));
                    }
            }
        }
        public string GetValueSt(int nIndex)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        return MisPU.ValueSt.Trim();
                    }
                case 2:
                    {
                        return MisLU.ValueSt.Trim();
                    }
                case 3:
                    {
                        return MisAL.ValueSt.Trim();
                    }
                case 4:
                    {
                        return MisLA.ValueSt.Trim();
                    }
                default:
                    {
                        throw (new Exception("Error in GetValue index"));
                    }
            }
        }

        public MovItem MovItem { get; set; }
        public MisSmartItem MisPU = new MisSmartItem();
        public MisSmartItem MisLU = new MisSmartItem();
        public MisSmartItem MisAL = new MisSmartItem();
        public MisSmartItem MisLA = new MisSmartItem();
        public MisSmartItem MisPD = new MisSmartItem();
        /// <summary>
        /// Only slots whose EntObject equals entDBObject take the new text; unbound slots are
        /// skipped, and nothing is recalculated.
        /// </summary>
        public void UpdateSubItem(string csValue, object entDBObject)
        {
            MisPU.Update(csValue, entDBObject);
            MisLU.Update(csValue, entDBObject);
            MisAL.Update(csValue, entDBObject);
            MisLA.Update(csValue, entDBObject);
        }

        /// <summary>
        /// Unlike the other index methods, an index outside 1 to 4 returns null here instead of
        /// throwing.
        /// </summary>
        public object GetObject(int nIndex)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        return MisPU.EntObject;
                    }
                case 2:
                    {
                        return MisLU.EntObject;
                    }
                case 3:
                    {
                        return MisAL.EntObject;
                    }
                case 4:
                    {
                        return MisLA.EntObject;
                    }
                default:
                    {
                        return null;
                    }
            }
        }

        public void SetObject(int nIndex, object entDBObject, EntModeCalc eMode)
        {
            switch (nIndex)
            {
                case 1:
                    {
                        MisPU.EntObject = entDBObject;
                        MisPU.ModeCalc = eMode;
                        break;
                    }
                case 2:
                    {
                        MisLU.EntObject = entDBObject;
                        MisLU.ModeCalc = eMode;
                        break;
                    }
                case 3:
                    {
                        MisAL.EntObject = entDBObject;
                        MisAL.ModeCalc = eMode;
                        break;
                    }
                case 4:
                    {
                        MisLA.EntObject = entDBObject;
                        MisLA.ModeCalc = eMode;
                        break;
                    }
                default:
                    {
                        throw (new Exception("Error in SetObject index"));
                    }
            }
        }

        /// <summary>
        /// Binds slot 1 to a block reference in Block mode and sets its text to the count nPU; Calc
        /// must run before MovItem.Calc, because the movement sums the result slot that Calc
        /// produces.
        /// </summary>
        public void UpdateBlockInsert(int nPU, object cBlockRefId)
        {
            SetObject(1, cBlockRefId, EntModeCalc.Block);
            SetValue(1, nPU.ToString());
            Calc();
            MovItem.Calc();
        }

        public void UpdateBlocks(int nPU, IntPtr oldIdPtr)
        {
            // Acts only when slot 1 is in Block mode and bound to an IntPtr equal to oldIdPtr; the
            // null test comes first so the unboxing cast is reached only for a bound slot.
            if (MisPU.ModeCalc == EntModeCalc.Block &&  MisPU.EntObject != null && (IntPtr)MisPU.EntObject == oldIdPtr)
            {
                SetValue(1, nPU.ToString());
                Calc();
                MovItem.Calc();
            }
        }

        public void EraseBlocks(IntPtr nPtr)
        {
            if (MisPU.ModeCalc == EntModeCalc.Block && MisPU.EntObject != null && (IntPtr)MisPU.EntObject == nPtr)
            {
                // Evaluates slot 1 and subtracts one: "3" becomes "2"; "1" reaches 0, which
                // unbinds the slot and empties its text, so it drops out of the product.
                var nCount =Convert.ToInt32(GetValue(1) -1);
                if (nCount == 0)
                {
                    MisPU.EntObject = null;
                    SetValue(1, "");
                }
                else
                {
                    SetValue(1, nCount.ToString());
                }
                Calc();
                MovItem.Calc();
            }
        }

        public bool IsValid()
        {
            // A measurement counts as invalid only when its description and all five slot texts
            // are null or empty.
            if(string.IsNullOrEmpty(Descr) && string.IsNullOrEmpty(PU) && string.IsNullOrEmpty(LU) && string.IsNullOrEmpty(LA) && string.IsNullOrEmpty(AL) && string.IsNullOrEmpty(PD)) 
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds one expression slot: ValueSt is the source text, m_dVal the last number computed from
    /// it, and EntObject with ModeCalc an optional binding to an external object.
    /// </summary>
    public class MisSmartItem
    {
        public double m_dVal;
        public object EntObject;
        public MisSmartItem()
        {
            ValueSt = "";
        }

        public VarItem Var { get; set; }
        /// <summary>
        /// Get evaluates ValueSt each time and writes the result into m_dVal: empty text or text
        /// containing "{" or "!" gives 0, "2*3" gives 6, a non-numeric result gives 1, and an
        /// evaluation error empties ValueSt and returns 1. The setter stores only m_dVal, which the
        /// next get overwrites.
        /// </summary>
        public double Value
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(ValueSt) == true)
                        return 0;
                    if (ValueSt.Contains("{") == true)
                        return 0;
                    if (ValueSt.Contains("!") == true)
                        return 0;

                    NCalc.Expression cCalc = new NCalc.Expression(ValueSt);
                    var ob = cCalc.Evaluate();

                    // The result text is parsed with the thread culture, which WDec.Create sets to
                    // '.' decimals.
                    if (double.TryParse(ob.ToString(), out m_dVal) == false)
                        m_dVal = 1;
                    return m_dVal;
                }
                catch (Exception ex)
                {
                    ValueSt = string.Empty;
                    LastError = ex.Message;

                    return 1;
                }
            }
            set { m_dVal = value; }
        }

        public string ValueSt { get; set; }

        /// <summary>
        /// Reports whether the slot holds a usable non-zero value and leaves that value in m_dVal
        /// for the caller. Empty text or text with "{" is false; text with "!" is true with m_dVal
        /// 0; otherwise the NCalc result must parse as a non-zero number, so "4-4" is false.
        /// </summary>
        public bool Check()
        {
            try
            {
                if(string.IsNullOrEmpty(ValueSt))
                {
                    return false;
                }

                if(ValueSt.Contains("{") == true)
                {
                    return false;
                }

                if(ValueSt.Contains("!"))
                {
                    m_dVal = 0;
                    return true;
                }
                NCalc.Expression cCalc = new NCalc.Expression(ValueSt);
                var ob = cCalc.Evaluate();

                m_dVal = double.Parse(ob.ToString(), CultureInfo.InvariantCulture);
                if (m_dVal == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failed evaluation or parse erases the text, so the slot reads as empty from
                // then on.
                ValueSt = string.Empty;
                LastError = ex.Message;
                return false;
            }
        }
        public string LastError { get; set; }
        public EntModeCalc ModeCalc { get; internal set; }
        /// <summary>
        /// Replaces the text only when this slot is bound to an object equal to entDBObject; an
        /// unbound slot never changes here.
        /// </summary>
        public void Update(string csValue, object entDBObject)
        {
            if (EntObject == null)
                return;
            if(EntObject.Equals(entDBObject))
            {
                ValueSt = csValue;
            }
        }

    }
}
