/*
 * Parameter with one short value; both constructors narrow the id to short, and subclasses change
 * the protected value through their own typed properties.
 */
namespace SeldeRio
{
    public class SnapiSimpleParam : SnapiParam
    {
        protected short value;

        public SnapiSimpleParam(SnapiParamIds id, short value)
            : base((short)id)
        {
            this.value = value;
        }

        public SnapiSimpleParam(int id, short value)
            : base((short)id)
        {
            this.value = value;
        }

        public short RawValue
        {
            get { return value; }
        }
    }
}
