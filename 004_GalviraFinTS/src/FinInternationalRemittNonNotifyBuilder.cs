using System;
using System.Collections;

namespace Galvira.FinTS
{
	#region FinInternationalRemittNonNotifyBuilder class

	/// <summary>
	/// FinInternationalRemittNonNotifyBuilder class.
	/// </summary>
	/// <threadsafety instance="true"/>
	public class FinInternationalRemittNonNotifyBuilder : FinOrderBuilder
	{
		#region Properties

		/// <summary>
		/// Indicates whether an IBAN may be provided.
		/// </summary>
		public bool IBANPossible
		{
			get
			{
				return GetBoolParameter(1);
			}
		}
		
		#endregion

		#region Methods

		/// <summary>
		/// Returns the array of allowed country codes for the receiving bank.
		/// </summary>
		/// <param name="fAlphaCountryCodes">Specify <i>true</i> to return array of ISO 3166 alpha country codes, <i>false</i> to return numeric country codes.</param>
		public string[] GetAllowedCountryCodes(bool fAlphaCountryCodes)
		{
			ArrayList aArrayList = new ArrayList(40);

			// Scans parameters from 2 onward and stops at the first missing one; 100 caps the loop
			// if the bank sends no end.
			for(int i = 2; i <= 100; i++)
			{
				string strParam = GetStringParameter(i);

				if(strParam == null)
				{
					break;
				}
				else if(strParam.Length >= 3)
				{
					string strCountryCode = strParam.Substring(0, 3);
					
					// A third character of ';' means the bank sent a two-digit code, so "56;"
					// becomes "056" to match the three-digit table.
					if(strCountryCode[2] == ';')
					{
						// Pad two-digit numeric codes with a leading zero:

						strCountryCode = "0" + strParam.Substring(0, 2);
					}
					
					if(fAlphaCountryCodes)
					{
						// Codes absent from the EU table map to null and are dropped, so the alpha
						// list can be shorter than the numeric one.
						strCountryCode = FinIntRemitt.GetAlphaCountryCode(strCountryCode);
					}

					if(strCountryCode != null)
					{
						aArrayList.Add(strCountryCode);
					}
				}
			}

			return (string[])aArrayList.ToArray(typeof(string));
		}


		/// <summary>
		/// Builds a FinInternationalRemittNonNotify order segment using the
		/// specified FinIntRemitt. No validity checking is performed
		/// on BPD for efficency reasons; you should check using supported
		/// and the FinInternationalRemittNonNotifyBuilder specific properties
		/// before calling.
		/// </summary>
		public FinInternationalRemittNonNotify Build(FinIntRemitt aIntRemitt)
		{
			if(aIntRemitt == null)
			{
				throw new ArgumentNullException();
			}

			if(!aIntRemitt.IsValid)
			{
				throw new ArgumentException();
			}

			// Element order here is fixed by the segment layout; moving a field changes what the
			// bank reads.
			FinSegment aOrderSegment = BuildOrderSegment(aIntRemitt.OrderingCustAcct);
			aOrderSegment.SetStringElement(3, 1, aIntRemitt.OrderingCustName.Pack());
			aOrderSegment.SetAccount(4, true, aIntRemitt.PayeeAcct);
			aOrderSegment.SetStringElement(5, 1, aIntRemitt.PayeeAcct.IBAN);
			aOrderSegment.SetStringElement(6, 1, aIntRemitt.PayeeInstName.Pack());
			aOrderSegment.SetStringElement(7, 1, aIntRemitt.PayeeName.Pack());
			aOrderSegment.SetAmount(8, 1, aIntRemitt.Amount);
			aOrderSegment.SetIntegerElement(9, 1, (int)aIntRemitt.CostBearer);
			aOrderSegment.SetStringElement(10, 1, aIntRemitt.PaymtPurpose.Pack());

			return new FinInternationalRemittNonNotify(aOrderSegment); 
		}

		#endregion


		#region Construction

		/// <summary>
		/// Initialises a <b>FinInternationalRemittNonNotifyBuilder</b> object.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"><paramref name="aContact"/> is a null reference.</exception>
		public FinInternationalRemittNonNotifyBuilder(FinContact aContact)
		{
			if(aContact == null)
			{
				throw new ArgumentNullException();
			}

			// Higher segment version first; the second number is the matching protocol version.
			FinOrderSegmentInfo[] aSegs = new FinOrderSegmentInfo[] {
				new FinOrderSegmentInfo("HKAOM", "HIAOMS", 2, 300),
				new FinOrderSegmentInfo("HKAOM", "HIAOMS", 1, 220)};
							
			Init(aContact.BPD, aContact.FinTSVersion, aSegs);

		}

		#endregion
	}

	#endregion
}
