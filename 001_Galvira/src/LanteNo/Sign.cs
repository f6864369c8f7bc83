namespace Galvira.LanteNo
{
	/////////////////////////////////////////////////////////////////////////////
	// enum Sign

	enum Sign
	{
		/// <summary>
		/// The choice index of the sign items in BalanceForm (m_vsSigns order).
		/// </summary>
		Negative				= 0,
		Positive				= 1
	}
}
