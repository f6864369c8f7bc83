/*
 * Bits that choose which parts an online send and receive covers; All is 0xff, setting all eight
 * low bits, including unused ones.
 */
using System;

namespace Galvira.FinModel
{
	/////////////////////////////////////////////////////////////////////////////
	// enum OnlineSendReceiveFlags

	[Flags]
	enum OnlineSendReceiveFlags
	{
		// individual components
		Orders						 = 0x01,
		Balances					 = 0x02,
		Statements					 = 0x04,
		StandingOrders				 = 0x08,
		PostdatedRemitts			 = 0x10,

		// flag combinations
		All							 = 0xff
	}
}
