using System;
using Galvira.Swift;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinPortfListBuilder is used to build a job that can be used to retrieve a portfolio
	/// of securities in a securities account associated with the current bank and user.
	/// </summary>
	public class FinPortfListBuilder : FinOrderBuilder
	{
		/// <summary>
		/// Returns whether the Max Entries/Scroll System is supported by the bank.
		/// </summary>
		public bool MaxEntriesAllowed
		{
			get { return this.GetBoolParameter(1); }
		}


		/// <summary>
		/// Returns whether the bank supports specifying the currency of the portfolio securities list.
		/// </summary>
		public bool PortfolioSecListCcyAvail
		{
			get { return this.GetBoolParameter(2); }
		}


		public bool ExchRateQualityAvailable
		{
			get { return this.GetBoolParameter(3); }
		}


		/// <summary>
		/// Requests a portfolio of securities held with the specified Securities Account.
		/// </summary>
		/// <remarks>
		/// If more security portfolio data is available than nMaxNoEntries, a new query must be initiated
		/// using the scroll reference that is returned.
		/// </remarks>
		public FinPortfList Build(FinAcct aOrderAcct, string sPortfolioSecurListCcy, FinExchRateQuality nExchRateQuality,
			int nMaxNoEntries, string sScrollRef)
		{
			FinSegment aOrderSegment = this.BuildOrderSegment(aOrderAcct);
			// Element positions depend on the segment version. Version 4 and above place currency
			// at 3, quality at 4, maximum entries at 5 and scroll reference at 6. Older versions
			// place maximum entries at 3 and scroll reference at 4.
			int i = 3;
			if (this.SegmentVersion >= 4)
			{
				if (sPortfolioSecurListCcy != null)
					aOrderSegment.SetStringElement(i, 1, sPortfolioSecurListCcy);	// optional
				i++;
				// A quality of 0 means none is requested, and the element stays empty.
				if (nExchRateQuality != 0)
					aOrderSegment.SetIntegerElement(i, 1, (int) nExchRateQuality);	// optional
				i++;
			}
			if (nMaxNoEntries > 0)
				aOrderSegment.SetIntegerElement(i, 1, nMaxNoEntries);	// optional
			// The index advances even when a value is omitted, so later elements keep their
			// positions.
			i++;
			if (sScrollRef != null)
				aOrderSegment.SetStringElement(i, 1, sScrollRef);	// optional
			i++;
			return new FinPortfList(aOrderSegment);
		}


		#region Constructors


		public FinPortfListBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// Newest first. Two entries map to FinTS 220, with segment versions 5 and 4.
			FinOrderSegmentInfo[] va =
				{ new FinOrderSegmentInfo("HKWPD", "HIWPDS", 6, 300),
				  new FinOrderSegmentInfo("HKWPD", "HIWPDS", 5, 220),
				  new FinOrderSegmentInfo("HKWPD", "HIWPDS", 4, 220),
				  new FinOrderSegmentInfo("HKWPD", "HIWPDS", 3, 210),
				  new FinOrderSegmentInfo("HKWPD", "HIWPDS", 2, 201) };
			this.Init(aContact.BPD, aContact.FinTSVersion, va);
		}


		#endregion Constructors
	}
}
