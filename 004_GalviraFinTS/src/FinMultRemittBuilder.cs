using System;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinMultRemittBuilder is used to build FinMultRemitt jobs, i.e. batches of remittances.
	/// </summary>
	public class FinMultRemittBuilder : FinMultOrderBuilder
	{
		#region Methods


		/// <summary>
		/// Constructs a batch of remittances using a binary data buffer.  It is up to the caller to format
		/// the data buffer correctly.
		/// </summary>
		/// <param name="aOrderingCustAcct">The account to order the remittances from.</param>
		/// <param name="aDataBuffer">A FinByteBuffer containing the data.</param>
		/// <returns></returns>
		public FinMultRemitt Build(FinAcct aOrderingCustAcct, FinByteBuffer aDataBuffer)
		{
			return new FinMultRemitt(base.Build(aOrderingCustAcct, aDataBuffer), this);
		}


		/// <summary>
		/// Constructs a batch of remittances using a FinRemitt object.  The method constructs a DTAUS
		/// message from the FinRemitt object.
		/// </summary>
		/// <param name="aRemitt"></param>
		/// <returns></returns>
		public FinMultRemitt Build(FinRemitt aRemitt)
		{
			// The FinRemitt is turned into a DTAUS customer-credit file, which becomes the binary
			// element.
			FinDtaBuilder aDtausBuilder = FinDtaBuilder.GenerateDTAUS(aRemitt, FinDtaBuilder.DtausType.CustomerCredit);
			byte[] vb = aDtausBuilder.ToBytes();

			FinByteBuffer aDataBuffer = new FinByteBuffer(vb);
			return this.Build(aRemitt.OrderingCustAcct, aDataBuffer);
		}


		#endregion Methods


		#region Constructors


		public FinMultRemittBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// Newest first: maps FinTS versions to HKSUB segment versions.
			FinOrderSegmentInfo[] va =
				{ new FinOrderSegmentInfo("HKSUB", "HISUBS", 6, 300),
				  new FinOrderSegmentInfo("HKSUB", "HISUBS", 5, 220),
				  new FinOrderSegmentInfo("HKSUB", "HISUBS", 4, 210),
				  new FinOrderSegmentInfo("HKSUB", "HISUBS", 3, 201) };
			this.Init(aContact.BPD, aContact.FinTSVersion, va);
		}


		#endregion Constructors
	}
}
