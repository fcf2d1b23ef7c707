/*
 * Describes a variable in a tree: IDP holds the parent's ID, 0 for a root as WbsManager.AddVar
 * uses it, and VarItems holds the children. Three typed value slots sit beside a TypeVar tag that
 * both constructors set to None.
 */
using System.Collections.Generic;

namespace AnTakeOffData
{
    public class VarItem
    {
        public List<VarItem> VarItems { get; set; } = new List<VarItem>();

        public enum eType { None, String, Double, Int };
        public VarItem()
        {
            IDP = 0;
            ID = 0;
            TypeVar = eType.None;
        }

        public VarItem(int nIDP, int nID, string csName, string csDescr, int nClass)
        {
            IDP = nIDP;
            ID = nID;
            Name = csName;
            Desc = csDescr;
            Class = nClass;
            TypeVar = eType.None;
        }
        public int ID { get; set; }
        public int IDP { get; set; }
        public int Class { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public string ValueStr { get; set; }
        public double ValueDbl { get; set; }
        public int ValueInt { get; set; }
        public eType TypeVar { get; set; }
    }
}
