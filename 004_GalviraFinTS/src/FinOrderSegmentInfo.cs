namespace Galvira.FinTS
{
	/// <summary>
	/// FinOrderSegmentInfo is used to construct an Order Segment that is otherwise one of several
	/// possible versions that depend on the protocol.
	/// </summary>
	public class FinOrderSegmentInfo
	{
		public string OrderSegmentType;
		public string ParamSegmentType;
		public int SegmentVersion;
		public int FinTSVersion;
		public int ParameterDEG;


		public FinOrderSegmentInfo(string sOrderSegmentType, string sParamSegmentType, int nSegmentVersion, int nFinTSVersion)
		{
			this.OrderSegmentType = sOrderSegmentType;
			this.ParamSegmentType = sParamSegmentType;
			this.SegmentVersion = nSegmentVersion;
			this.FinTSVersion = nFinTSVersion;
			// From FinTS 300 the parameter group moves from element 4 to 5, the same threshold as
			// WithSecurityLevel.
			this.ParameterDEG = nFinTSVersion >= 300 ? 5 : 4;
		}


		/// <summary>
		/// If this is true, the account in the order segment includes the sub-account characteristic.
		/// </summary>
		public bool WithSubAcctCharacteristic
		{
			// Same 220 threshold at which FinMultOrderBuilder places the account into the order
			// segment.
			get { return this.FinTSVersion >= 220; }
		}


		/// <summary>
		/// If this is true, there is a 'Security Level' element in the HBV param segment and the order segment.
		/// </summary>
		public bool WithSecurityLevel
		{
			get { return (this.FinTSVersion >= 300); }
		}
	}
}
