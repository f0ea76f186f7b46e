/*
 * Stores a boolean parameter as a short, 1 for true and 0 for false; any nonzero stored value
 * reads back as true.
 */
namespace SeldeRio
{
	public class SnapiBoolParam : SnapiSimpleParam
	{
        public SnapiBoolParam(SnapiParamIds id, bool value)
            : base(id, (short)(value ? 1 : 0))
		{
		}

        public SnapiBoolParam(int id, bool value)
            : base(id, (short)(value ? 1 : 0))
		{
		}

        public bool Value
		{
			get {return this.value!=0;}
			set {this.value = (short) (value ? 1 : 0);}
		}
	}
}
