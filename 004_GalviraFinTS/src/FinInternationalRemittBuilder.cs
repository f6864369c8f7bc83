using System;

namespace Galvira.FinTS
{
	#region FinInternationalRemittBuilder class

	/// <summary>
	/// FinInternationalRemittBuilder class.
	/// </summary>
	/// <threadsafety instance="true"/>
	public class FinInternationalRemittBuilder : FinOrderBuilder
	{
		#region Properties

		/// <summary>
		/// Supported version of the DTAZV handbook.
		/// </summary>
		public int HandbookVersion
		{
			get
			{
				if(!IsSupported)
				{
					return 0;
				}
				
				int nSegmentVersion = SegmentVersion;
				
				// From segment version 8 on, the bank states the handbook version itself as the
				// first parameter; older versions imply a fixed one.
				if(nSegmentVersion >= 8)
				{
					return GetIntegerParameter(1);
				}
				
				if(nSegmentVersion == 7)
				{
					return 2004;
				}
				
				return 2003;
			}
		}

		/// <summary>
		/// Maximum number of TRECs allowed per order.
		/// </summary>
		public int MaxNoTrecs
		{
			get
			{
				if(!IsSupported)
				{
					return 0;
				}

				// Version 8 inserts the handbook version as parameter 1, which moves the TREC
				// limit from parameter 1 to parameter 2.
				int nIndex =  (SegmentVersion >= 8)? 2 : 1; 

				return GetIntegerParameter(nIndex);
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Builds a new FinInternationalRemitt order segment. No validity checking
		/// is performed on BPD for efficency reasons; you should check using
		/// supported and the other FinInternationalRemittBuilder properties before calling.
		/// </summary>
		public FinInternationalRemitt Build(FinIntRemitt aIntRemitt)
		{
			if(aIntRemitt == null)
			{
				throw new ArgumentNullException();
			}

			if(!aIntRemitt.IsValid)
			{
				throw new ArgumentException();
			}

			if(!IsSupported)
			{
				throw new InvalidOperationException();
			}

			// The handbook version is read once so that the DTAZV data and the version written
			// into element 3 always agree.
			int nHandbookVersion = HandbookVersion;

			FinDtaBuilder aDtaBuilder =
				FinDtaBuilder.GenerateDTAZV(aIntRemitt, nHandbookVersion);
			
			byte[] abDtaBuffer = aDtaBuilder.ToBytes();

			FinSegment aOrderSegment;

			// Element layout depends on segment version: before 5 the data sits in element 2 with
			// no account; version 5 to 7 put the account first and the data in element 3; version
			// 8 adds the handbook version in element 3 and moves the data to element 4.
			if(SegmentVersion >= 5)
			{
				aOrderSegment = BuildOrderSegment
					(aIntRemitt.OrderingCustAcct);

				if(SegmentVersion >= 8)
				{
					aOrderSegment.SetIntegerElement(3, 1, nHandbookVersion);
					aOrderSegment.SetBinaryElement(4, 1, abDtaBuffer);
				}
				else
				{
					aOrderSegment.SetBinaryElement(3, 1, abDtaBuffer);
				}
			}
			else
			{
				aOrderSegment = BuildOrderSegment();
				aOrderSegment.SetBinaryElement(2, 1, abDtaBuffer);
			}

			return new FinInternationalRemitt(aOrderSegment);
		}

		#endregion

		#region Construction

		/// <summary>
		/// Initialises a <b>FinInternationalRemittBuilder</b> object.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"><paramref name="aContact"/> is a null reference.</exception>
		public FinInternationalRemittBuilder(FinContact aContact)
		{
			if(aContact == null)
			{
				throw new ArgumentNullException();
			}

			// Ordered from highest to lowest segment version; the last number pairs each version
			// with a protocol version.
			FinOrderSegmentInfo[] aSegs = new FinOrderSegmentInfo[] {
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 8, 300),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 7, 300),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 6, 300),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 5, 220),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 4, 210),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 3, 201),
				new FinOrderSegmentInfo("HKAUB", "HIAUBS", 2, 201)};

			Init(aContact.BPD, aContact.FinTSVersion, aSegs);
		}

		#endregion
	}

	#endregion
}
