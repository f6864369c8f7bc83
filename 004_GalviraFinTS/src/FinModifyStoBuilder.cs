/*
 * Exposes the bank's parameters for modifying a standing order as typed properties, each reading
 * one fixed parameter position through the inherited GetIntegerParameter, GetStringParameter and
 * GetBoolParameter helpers. The constructor passes the contact's BPD, its FinTS version and the
 * candidate segment versions to Init before any property is read.
 */
using System;


namespace Galvira.FinTS
{
	/// <summary>
	/// A FinModifyStoBuilder is used to query detailed information about the parameters that can be modified
	/// in a standing order.
	/// </summary>
	public class FinModifyStoBuilder : FinStoBuilder
	{			
		#region Properties

 
		public int MinLeadTime
		{
			get { return this.GetIntegerParameter(2); }
		}


		public int MaxLeadTime
		{
			get { return this.GetIntegerParameter(3); }
		}


		public string PeriodLenInMonths
		{
			get { return this.GetStringParameter(15); }
		}


		public string MonthDaysAvailable
		{
			get { return this.GetStringParameter(16); }
		}


		public string PeriodLenInWeeks
		{
			get { return this.GetStringParameter(17); }
		}


		public string WeekDaysAvailable
		{
			get { return this.GetStringParameter(18); }
		}


		/// <summary>
		/// Positions 4 through 13 hold one boolean flag each, read in sequence by this and the
		/// following nine properties.
		/// </summary>
		public bool PayeeAcctModifiable
		{
			get { return this.GetBoolParameter(4); }
		}


		public bool PayeeNameModifiable
		{
			get { return this.GetBoolParameter(5); }
		}


		public bool AmtModifiable
		{
			get { return this.GetBoolParameter(6); }
		}


		public bool TextKeyModifiable
		{
			get { return this.GetBoolParameter(7); }
		}


		public bool PaymtPurposeModifiable
		{
			get { return this.GetBoolParameter(8); }
		}


		public bool FirstScheduledDateMod
		{
			get { return this.GetBoolParameter(9); }
		}

		
		public bool TimeUnitModifiable
		{
			get { return this.GetBoolParameter(10); }
		}


		public bool PeriodLenModifiable
		{
			get { return this.GetBoolParameter(11); }
		}


		public bool ExecDayModifiable
		{
			get { return this.GetBoolParameter(12); }
		}


		public bool LastScheduledDateModif
		{
			get { return this.GetBoolParameter(13); }
		}


		#endregion Properties


		#region Construction


		public FinModifyStoBuilder(FinContact aContact)
		{
			if (aContact == null)
				throw new ArgumentNullException();
			// Four candidate HKDAN/HIDANS pairs, with segment versions 5, 4, 3 and 2 tied to FinTS
			// versions 300, 220, 210 and 201.
			FinOrderSegmentInfo[] va =
				{ new FinOrderSegmentInfo("HKDAN", "HIDANS", 5, 300),
				  new FinOrderSegmentInfo("HKDAN", "HIDANS", 4, 220),
				  new FinOrderSegmentInfo("HKDAN", "HIDANS", 3, 210),
				  new FinOrderSegmentInfo("HKDAN", "HIDANS", 2, 201) };
			this.Init(aContact.BPD, aContact.FinTSVersion, va);
			// Called only after Init, with 14 and 19; the string parameters read above sit at
			// positions 15 to 18, between these two values.
			this.SetParamsGD(14, 19);
		}


		#endregion Construction
	}
}
