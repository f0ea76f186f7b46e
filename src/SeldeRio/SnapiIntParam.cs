/*
 * Integer parameter narrowed to short on construction and on set, so in an unchecked context 40000
 * wraps to -25536.
 */
namespace SeldeRio
{
	public class SnapiIntParam : SnapiSimpleParam
	{
        public SnapiIntParam(SnapiParamIds id, int value)
            : base(id, (short)value)
		{
		}

        public SnapiIntParam(int id, int value)
            : base(id, (short)value)
		{
		}

        public int Value
		{
			get{return this.value;}
			set{this.value=(short) value;}
		}
	}
}
