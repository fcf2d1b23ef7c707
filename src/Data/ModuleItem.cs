/*
 * Plain holder pairing an ID and a name with a WbsItem and a list of MovItem entries.
 */
using System.Collections.Generic;

namespace AnTakeOffData
{
    public class ModuleItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public WbsItem Wbs { get; set; }
        public List<MovItem> MovItems = new List<MovItem>();
    }
}
