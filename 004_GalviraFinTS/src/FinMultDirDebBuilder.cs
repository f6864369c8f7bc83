using System;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinMultDirDebBuilder is used to build FinMultDirDeb jobs, i.e. batches of debits.
	/// </summary>
	public class FinMultDirDebBuilder : FinMultOrderBuilder
	{
		#region Methods


		/// <summary>
		/// Constructs a batch of debits using a binary data buffer.  It is up to the caller to format
		/// the data buffer correctly.
		/// </summary>
		/// <param name="aOrderingCustAcct">The account to order the debits from.</param>
		/// <param name="aDataBuffer">A FinByteBuffer containing the data.</param>
		/// <returns></returns>
		public FinMultDirDeb Build(FinAcct aOrderingCustAcct, FinByteBuffer aDataBuffer)
		{
			return new FinMultDirDeb(base.Build(aOrderingCustAcct, aDataBuffer), this);
		}


		/// <summary>
		/// Constructs a batch of debits using a FinRemitt object.  The method constructs a DTAUS
		/// message from the FinRemitt object.
		/// </summary>
		/// <param name="aDebit"></param>
		/// <returns></returns>
		public FinMultDirDeb Build(FinRemitt aDebit)
		{
			// The FinRemitt is turned into a DTAUS customer-debit file, which becomes the binary
			// element.
			FinDtaBuilder aDtausBuilder = FinDtaBuilder.GenerateDTAUS(aDebit, FinDtaBuilder.DtausType.CustomerDebit);
			byte[] vb = aDtausBuilder.ToBytes();

			FinByteBuffer aDataBuffer = new FinByteBuffer(vb);
			return this.Build(aDebit.OrderingCustAcct, aDataBuffer);
		}


		#endregion Methods


		#region Constructors


		public FinMultDirDebBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// Newest first: maps FinTS versions to HKSLA segment versions.
			FinOrderSegmentInfo[] va =
				{ new FinOrderSegmentInfo("HKSLA", "HISLAS", 6, 300),
				  new FinOrderSegmentInfo("HKSLA", "HISLAS", 5, 220),
				  new FinOrderSegmentInfo("HKSLA", "HISLAS", 4, 210),
				  new FinOrderSegmentInfo("HKSLA", "HISLAS", 3, 201) };
			this.Init(aContact.BPD, aContact.FinTSVersion, va);
		}


		#endregion Constructors
	}
}
