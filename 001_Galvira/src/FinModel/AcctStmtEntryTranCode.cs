namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum AcctStmtEntryTranCode

	enum AcctStmtEntryTranCode
	{
		// local only and outbox transaction types
		Remittance = 0,							// DTA contract (Name/SWIFT only)
		/// <summary>
		/// Remittance and Debit exist locally or in the outbox only; the entries after them
		/// describe incoming bookings.
		/// </summary>
		Debit,									// other debit (Amount only)

		// incoming transaction types
		WithdrawDeposit,						// cash withdrawal/deposit (Amount only)
		EURemittance,							// DTAUS (Account-CU/BLZ-VwZ)
		Check,									// check
		StandingOrder,							// standing order (AddInfo = "DAUERAUFTRAG")
		Reversal,								// reversal of standing order (AddInfo = "EORD" or "EORDER")
		Other,									// other debit or credit booking (Amount only)

		/// <summary>
		/// _Count equals the number of valid codes and can size arrays; Unknown lies outside that
		/// range.
		/// </summary>
		_Count,
		Unknown = -1
	}
}
