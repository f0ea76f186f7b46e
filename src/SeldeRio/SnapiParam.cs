/*
 * Base for parameters holding a short id, exposed raw and as SnapiParamIds. Two exceptions: one
 * carries a reason and the parameter, one rejects a non-SnapiSimpleParam.
 */
using System;

namespace SeldeRio
{
	public abstract class SnapiParam
	{
		private short paramId;

		protected SnapiParam(short id)
		{
			paramId = id;
		}

		public SnapiParamIds ParamId
		{
			// The cast does not check the id, so an id missing from SnapiParamIds still comes back
			// as a numeric enum value.
			get { return (SnapiParamIds)paramId; }
		}

		public short RawId
		{
			get { return paramId; }
		}
	}

	public class InvalidParamException : System.Exception
	{
		public enum Reasons
		{
			UnknownParamId=0,
			InvalidParamValue=1
		};

		private Reasons reason;
		private SnapiParam param;

		public InvalidParamException(Reasons reason, SnapiParam param)
		{
			this.reason = reason;
			this.param = param;
		}

		public Reasons Reason
		{
			get { return reason;}
		}

		public SnapiParam Param
		{
			get { return param; }
		}
	}

	public class InvalidParamClass : System.Exception
	{
        public InvalidParamClass()
            : base("The parameter object passed is not based on SnapiSimpleParam")
		{
		}
	}
}
