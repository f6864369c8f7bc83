using System;

using Galvira.Swift;

namespace Galvira.FinTS {

	/// <summary>
	/// Builds an HKLAS or HKSLA order to direct debit a customers bank account.
	/// </summary>
	public class FinDebitBuilder : FinOrderBuilder {

		private enum FinDebitSegmentType { None, HKLAS, HKSLA }

		/// <summary>
		/// Direct debit without batch, aka no multi acct debits
		/// </summary>
		private FinSingDirDebBuilder m_aHKLASBuilder = null;

		/// <summary>
		/// Direct debit with batch, aka multi acct debits
		/// </summary>
		private FinMultDirDebBuilder m_aHKSLABuilder = null;

		/// <summary>
		/// The segment type built
		/// </summary>
		private FinDebitSegmentType m_nSegmentType = FinDebitSegmentType.None;

		#region Methods

		/// <summary>
		/// Builds a debit order
		/// </summary>
		/// <param name="aRemitt"></param>
		/// <returns></returns>
		public FinOrder Build(FinRemitt aRemitt) {

			if (aRemitt == null) {
				throw new ArgumentNullException();
			}

			FinOrder aOrder = null;

			// The segment type is fixed by the constructor, so each instance always builds the
			// same kind of order.
			switch (m_nSegmentType) {
				case FinDebitSegmentType.None:
					// Reached when the bank supports neither debit kind; MaxNoPaymtPurposeLines
					// reports 0 in that state.
					throw new InvalidOperationException();
				case FinDebitSegmentType.HKLAS:
					aOrder = m_aHKLASBuilder.Build(aRemitt);
					break;
				case FinDebitSegmentType.HKSLA:
					aOrder = m_aHKSLABuilder.Build(aRemitt);
					break;
			}

			return aOrder;
		}

		#endregion

		#region Properties

		public int MaxNoPaymtPurposeLines {
			get {
				switch (m_nSegmentType) {
					case FinDebitSegmentType.None:
						return 0;
					case FinDebitSegmentType.HKLAS:
						return m_aHKLASBuilder.MaxNoPaymtPurposeLines;
					case FinDebitSegmentType.HKSLA:
						// The batch kind always reports 14 lines here, while the single kind takes
						// its limit from its builder.
						return 14;
					default:
						return 0;
				}
			}
		}

		#endregion

		#region Construction

		/// <summary>
		/// Constructs a new debit order builder
		/// </summary>
		/// <param name="aContact"></param>
		public FinDebitBuilder(FinContact aContact) {
			if (aContact == null) {
				throw new ArgumentNullException();
			}
			// Both builders are created before the support checks so each can be asked whether the
			// bank offers its segment.
			m_aHKLASBuilder = new FinSingDirDebBuilder(aContact);
			m_aHKSLABuilder = new FinMultDirDebBuilder(aContact);
			// Single debits win when the bank supports both kinds; the batch builder is used only
			// when HKLAS is unsupported. If neither is supported the type stays None and Build
			// throws.
			if (m_aHKLASBuilder.IsSupported) {
				m_nSegmentType = FinDebitSegmentType.HKLAS;
				Init(aContact.BPD, m_aHKLASBuilder.OrderSegmentInfo, m_aHKLASBuilder.BankParamSegment);
			}
			else if (m_aHKSLABuilder.IsSupported) {
				m_nSegmentType = FinDebitSegmentType.HKSLA;
				Init(aContact.BPD, m_aHKSLABuilder.OrderSegmentInfo, m_aHKSLABuilder.BankParamSegment);
			}
		}

		#endregion
	}
}
