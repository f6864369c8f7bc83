using System.Windows.Forms;

namespace Galvira.BrinoFen
{
	///////////////////////////////////////////////////////////////////////////
	// delegate SMBuySmsQuoteEventHandler

	delegate void SMBuySmsQuoteEventHandler(decimal dPrice, string sLicenseKey, string sOrderPin);
}
