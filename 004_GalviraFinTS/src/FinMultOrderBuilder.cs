using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinMultOrderBuilder is the base class of the builders for multi-part jobs.
	/// </summary>
	public class FinMultOrderBuilder : FinOrderBuilder
	{
		#region Properties


		/// <summary>
		/// Returns the maximum number of individual transfers or debits that is allowed per multi-job, as a limit
		/// by the bank,
		/// </summary>
		public int MaxNoCrecs
		{
			get { return this.GetIntegerParameter(1); }
		}


		/// <summary>
		/// Retrieves the maximum number of lines available to a payment purpose.
		/// </summary>
		public int MaxNoPaymtPurposeLines
		{
			get { return this.GetIntegerParameter(2); }
		}


		/// <summary>
		/// An array of the text keys that are supported in a multi- job.
		/// </summary>
		public string[] SupportedTextKeys
		{
			get
			{
				// Text keys start at parameter 3. Example: ParameterCount 5 gives three keys, read
				// from parameters 3, 4 and 5.
				int iLast = this.ParameterCount - 2;
				string[] va = new string[iLast];
				for (int i = 0; i < iLast; i++)
				{
					va[i] = this.GetStringParameter(i + 3);
				}
				return va;
			}
		}


		#endregion Properties


		#region Building


		/// <summary>
		/// Builds the order segment holding the given binary data, for use by the derived classes
		/// FinMultRemittBuilder and FinMultDirDebBuilder.
		/// </summary>
		protected FinSegment Build(FinAcct aOrderingCustAcct, FinByteBuffer aDataBuffer)
		{
			FinSegment aOrderSegment;
			int nIndex;
			// From FinTS 220 the ordering account occupies element 2 and the data moves to element
			// 3. Older versions carry no account in the segment.
			if (this.FinTSVersion >= 220)
			{
				aOrderSegment = this.BuildOrderSegment(aOrderingCustAcct);
				nIndex = 3;
			}
			else
			{
				aOrderSegment = this.BuildOrderSegment();
				nIndex = 2;
			}


			aOrderSegment.SetBinaryElement(nIndex, 1, aDataBuffer);

			return aOrderSegment;
		}


		#endregion Building
	}
}
