/*
 * Category node with an integer ID, a name, a description and a list of child categories, so
 * categories can nest.
 */
using System.Collections.Generic;

namespace AnTakeOffData
{
    public class CatItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Descr { get; set; }
        public List<CatItem> CatItems = new List<CatItem>();

        public CatItem(int nID, string csName, string csDescr)
        {
            ID = nID; Name = csName; Descr = csDescr;
        }
    }
 }
