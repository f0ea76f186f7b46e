using System;

namespace MelleRen
{
	/// <summary>
	/// Segment structure for tube segmentation information
	/// </summary>
	
	struct tSegment
	{
		public UInt32 nHeight;
		public UInt32 nWidth;

		public tSegment(UInt32 w, UInt32 h) 
		{
			nHeight = h;
			nWidth = w;
		}

	}//public struct
}
