using System;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinPortfList is a job used to retrieve a list of portfolio securities from the associated
	/// security account.
	/// </summary>
	public class FinPortfList : FinOrder
	{
		/// <summary>
		/// Returns the list of securities held in the portfolio of one of the account holder's
		/// custody accounts.  This property returns null unless the SWIFT message type is 535 or 571,
		/// in which case a SwiftStatementOfHoldings object is returned.
		/// </summary>
		public SwiftStatementOfHoldings PortfSecuritiesList
		{
			get
			{
				if (this.m_aPortfSecuritiesListBuffer == null)
					return null;
				// The buffer is parsed again on every get. An unmapped segment version yields null
				// even when data exists.
				switch (this.SwiftMessageType)
				{
					case 535:
					case 571:
						{
							// The stream is read-only over the slice of the shared byte array.
							System.IO.MemoryStream aStream = new System.IO.MemoryStream(this.m_aPortfSecuritiesListBuffer.Bytes,
								this.m_aPortfSecuritiesListBuffer.Offset, this.m_aPortfSecuritiesListBuffer.Length, false);
							SwiftReader aReader = new SwiftReader(aStream, SwiftOptions.All);
							SwiftStatementOfHoldings aSecList = SwiftStatementOfHoldings.Read(this.SwiftMessageType, aReader);
							return aSecList;
						}
					default:
						return null;
				}
			}
		}


		/// <summary>
		/// Returns the list of securities held in the portfolio of one of the account holder's
		/// custody accounts that is supported by the bank, in the form of an unparsed array of bytes.
		/// </summary>
		public FinByteBuffer PortfSecuritiesListBuffer
		{
			get { return this.m_aPortfSecuritiesListBuffer; }
		}


		/// <summary>
		/// Returns the SWIFT message type of the security list, which is 535 or 571 depending on the
		/// order segment version, or 0 if unknown.
		/// </summary>
		public int SwiftMessageType
		{
			get
			{
				int n = 0;
				// The order segment version determines the SWIFT format: versions 1, 2 and 4 give
				// MT571, versions 3, 5 and 6 give MT535.
				switch (this.OrderSegment.Version)
				{
					case 1:
					case 2:
					case 4:
						n = 571;
						break;
					case 3:
					case 5:
					case 6:
						n = 535;
						break;
				}
				return n;
			}
		}


		#region Overriden methods


		/// <summary>
		/// Upon completion of the execution, see if the transaction returned a positive result.
		/// If so, there should be a fetchable portfolio list.
		/// </summary>
		protected override void OnExecuteComplete()
		{
			// A statement of holdings is typically split over several segments of type HISPA.
			// Each HISPA segment contains one logical message of type 535 or 571.  We must join
			// all those bits back together to get a coherent message.
			foreach (FinSegment aSegment in this.ResponseSegments)
			{
				// Segments are appended in response order. The first element buffer itself is kept
				// and then extended by the later ones.
				FinByteBuffer aElem = aSegment.GetBinaryElement(2, 1);
				if (aElem != null)
				{
					if (this.m_aPortfSecuritiesListBuffer == null)
					{
						this.m_aPortfSecuritiesListBuffer = aElem;
					}
					else
					{
						this.m_aPortfSecuritiesListBuffer.AppendByteBuffer(aElem);
					}
				}
			}
		}


		protected override bool InsertScrollRef(string sScrollRef)
		{
			if (sScrollRef == null)
				throw new ArgumentNullException();
			if (sScrollRef.Length == 0 || sScrollRef.Length > 35)
				throw new ArgumentOutOfRangeException();
			// From version 4, currency and exchange-rate quality take elements 3 and 4, which
			// moves the scroll reference from 4 to 6 as in FinPortfListBuilder.
			int i = this.OrderSegment.Version >= 4 ? 6 : 4;
			this.OrderSegment.SetStringElement(i, 1, sScrollRef);
			return true;
		}


		#endregion Overriden methods


		#region Implementation


		private FinByteBuffer m_aPortfSecuritiesListBuffer = null;


		internal FinPortfList(FinSegment aOrderSegment)
			: base(aOrderSegment)
		{}


		#endregion Implementation
	}
}
