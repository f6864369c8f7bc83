using System.Collections;


namespace Galvira.FinTS
{
	/// <summary>
	/// A stateless comparison object that orders data elements by their DEG and GD values.
	/// </summary>
	internal sealed class FinPositionComparer : IComparer
	{
		public static FinPositionComparer Singleton
		{
			get { return g_aPositionComparer; }
		}


		#region IComparer interface


		public int Compare(object lhs, object rhs)
		{
			FinDataElement lhsDeg = (FinDataElement) lhs;
			FinDataElement rhsDeg = (FinDataElement) rhs;

			// Orders by DEG first, then by GD within the same DEG. For example, (2,3) sorts before
			// (3,1).
			if (lhsDeg.DEG < rhsDeg.DEG || (lhsDeg.DEG == rhsDeg.DEG && lhsDeg.GD < rhsDeg.GD))
				return -1;
			if (lhsDeg.DEG == rhsDeg.DEG && lhsDeg.GD == rhsDeg.GD)
				return 0;
			return 1;
		}


		#endregion IComparer interface


		#region Implementation


		/// <summary>
		/// Holds no state, so one shared instance serves all sorts.
		/// </summary>
		private static FinPositionComparer g_aPositionComparer = new FinPositionComparer();


		#endregion
	}
}
