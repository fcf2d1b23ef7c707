/*
 * Describes take-off techniques: the base class supplies a generic code and empty texts, and
 * TechniqueFacadeFE overrides them with its code, a prompt label and comma-separated entity type
 * names.
 */
namespace AnTakeOffData
{
    public abstract class TechniqueItem
    {
        public MovItem Mov { get; set; }
        public virtual string Code() { return "TEC"; }

        public virtual string Request()
        { return ""; }

        public virtual string ObjectReq()
        { return ""; }


    }
    public class TechniqueFacadeFE : TechniqueItem
    {
        public override string Code() { return "TEC001"; }

        public override string Request()
        { return "Descrizione:"; }

        public override string ObjectReq()
        { return "POLYLINE,LWPOLYLINE"; }



    }



}
