/*
 * Checks that payment orders given as XML become the expected FinTS segments. Builder loads the
 * syntax repository from the syntax.xml resource of the LanteNo assembly and parses the Bpd text
 * as the contact's bank parameter data. Order fills one standing order object with every field and
 * serialises it under a given tag, and Wire renders a built segment as ISO-8859-1 text. The tests
 * compare whole segments, read order parameters taken from the BPD, and expect
 * FinTransmogrifierException with its code and position when an order breaks the syntax.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Galvira.FinTS;
using Galvira.Swift;
using Xunit;

namespace GalviraTests
{
	public class SyntaxTests
	{
		// The bank's parameter segments for the orders, in the versions syntax.xml names.
		const string Bpd =
			"HIBPA:1:3+3+280:12030000+Testbank+8+1+300'\r\n" +
			"HIUEBS:2:5+1+1+1+14:51:53'\r\n" +
			"HILASS:3:5+1+1+1+9:04:05'\r\n" +
			"HITUES:4:4+1+1+1+2:90:14:51'\r\n" +
			"HITULS:5:3+1+1+1'\r\n" +
			"HIUMBS:6:2+1+1+1+14:51'\r\n" +
			"HIDAES:7:5+1+1+1+14:1:365:010612:0115:::52'\r\n" +
			"HIDANS:8:5+1+1+1+1:3:365:J:J:J:N:J:J:N:N:N:J:2:010612:01153099:::52'\r\n" +
			"HIDALS:9:4+1+1+1+1:90:N'\r\n";

		/// <summary>
		/// Builds a new repository and contact on each call, so the tests share no state; the BPD
		/// text is parsed from ISO-8859-1 bytes.
		/// </summary>
		static FinXmlOrderBuilder Builder()
		{
			FinTransmogrifierRepository repo = new FinTransmogrifierRepository();
			repo.Load(Assembly.Load("LanteNo").GetManifestResourceStream("syntax.xml"));
			FinContact contact = new FinContact();
			contact.BPD = FinBankParamData.Read(new MemoryStream(Encoding.GetEncoding("ISO-8859-1").GetBytes(Bpd)));
			return new FinXmlOrderBuilder(contact, repo);
		}

		// A standing order with every field set; each order takes only the elements its syntax names.
		static XmlElement Order(string sTag, string sTextKey)
		{
			FinSto sto = new FinSto();
			sto.OrderingCustAcct = new FinAcct("1234567", "280", "12030000");
			sto.PayeePayerAcct = new FinAcct("5556667", "280", "10020030");
			sto.PayeePayerName = "Hausverwaltung Kaiser und Söhne GmbH";
			sto.Amount = new SwiftAmt(850.5m, "EUR");
			sto.TextKey = sTextKey;
			sto.PaymtPurpose = new string[] { "Miete Whg. 3", "Kd-Nr 4711" };
			sto.ScheduledDate = new SwiftDate(2027, 1, 15);
			sto.OrderID = "DA1";
			FinStoDetails det = new FinStoDetails();
			det.ExecuteFirstTimeOn = new SwiftDate(2027, 2, 1);
			det.TimeUnit = FinStoTimeUnit.Month;
			det.PeriodLen = 1;
			det.ExecDay = 1;
			sto.Details = det;
			return sto.ToXml(sTag).DocumentElement;
		}

		static string Wire(FinSegment seg)
		{
			FinSegmentBuffer buf = seg.GenerateBytes();
			return Encoding.GetEncoding("ISO-8859-1").GetString(buf.Bytes, buf.Offset, buf.Length);
		}

		/// <summary>
		/// The part common to every expected segment: both accounts as number, an empty element,
		/// country 280 and bank code; the payee name upper-cased and split after 27 characters into
		/// two elements; and 850.5 written as "850,5".
		/// </summary>
		const string Head = "+1234567::280:12030000+5556667::280:10020030+HAUSVERWALTUNG KAISER UND S+\u00D6HNE GMBH+850,5:EUR+";
		/// <summary>
		/// The purpose lines come upper-cased and joined with ':' after an empty element.
		/// </summary>
		const string Purpose = "++MIETE WHG. 3:KD-NR 4711";

		/// <summary>
		/// The segment versions match those in Bpd, for example HIUEBS:2:5 and HKUEB:0:5, and the
		/// segment number is 0 as built. Only the postdated and standing orders append the
		/// scheduled date 20270115, the order ID DA1 or the details 20270201:M:1:1.
		/// </summary>
		[Theory]
		[InlineData("SingRemitt", "52", "HKUEB:0:5" + Head + "52" + Purpose + "'")]
		[InlineData("SingDirDeb", "05", "HKLAS:0:5" + Head + "05" + Purpose + "'")]
		[InlineData("SubmitPostdatedSingRemitt", "52", "HKTUE:0:4" + Head + "52" + Purpose + "+20270115'")]
		[InlineData("CancelPostdatedSingRemitt", "52", "HKTUL:0:3" + Head + "52" + Purpose + "+20270115+DA1'")]
		[InlineData("Reclassification", "51", "HKUMB:0:2" + Head + "51" + Purpose + "'")]
		[InlineData("SetupStandingOrder", "52", "HKDAE:0:5" + Head + "52" + Purpose + "+20270201:M:1:1'")]
		[InlineData("ModifyStandingOrder", "52", "HKDAN:0:5" + Head + "52" + Purpose + "+20270115+DA1+20270201:M:1:1'")]
		[InlineData("CancelStandingOrder", "52", "HKDAL:0:4" + Head + "52" + Purpose + "+20270115+DA1+20270201:M:1:1'")]
		public void OrderBecomesItsFinTSSegment(string sTag, string sTextKey, string sSegment)
		{
			FinXmlOrder order = Builder().Build(Order(sTag, sTextKey));
			Assert.Equal(sSegment, Wire(order.OrderSegment));
		}

		[Fact]
		public void OrderParametersComeFromTheBankParameterData()
		{
			FinXmlOrderBuilder builder = Builder();
			// Values come from the parameter part of each BPD segment: "14:51:53" in HIUEBS gives
			// 14 purpose lines, and "2:90:..." in HITUES gives lead times 2 and 90. A parameter
			// that an order type does not have returns null.
			Assert.Equal("14", builder.GetOrderParameter("SingRemitt", "MaxNo_PaymtPurposeLines"));
			Assert.Equal("9", builder.GetOrderParameter("SingDirDeb", "MaxNo_PaymtPurposeLines"));
			Assert.Equal("2", builder.GetOrderParameter("SubmitPostdatedSingRemitt", "Min_LeadTime"));
			Assert.Equal("90", builder.GetOrderParameter("SubmitPostdatedSingRemitt", "Max_LeadTime"));
			Assert.Equal("0115", builder.GetOrderParameter("SetupStandingOrder", "Month_Days_Available"));
			Assert.Equal("365", builder.GetOrderParameter("ModifyStandingOrder", "Max_LeadTime"));
			Assert.Equal("2", builder.GetOrderParameter("ModifyStandingOrder", "MaxNo_PaymtPurposeLines"));
			Assert.Equal("true", builder.GetOrderParameter("ModifyStandingOrder", "First_ScheduledDate_Mod"));
			Assert.Null(builder.GetOrderParameter("SingRemitt", "Min_LeadTime"));
		}

		[Fact]
		public void OrderOutsideTheSyntaxIsRefused()
		{
			FinXmlOrderBuilder builder = Builder();

			XmlElement remitt = Order("SingRemitt", "51");
			// This purpose line has 28 characters, longer than the element allows, so the error
			// reports DEG 9 and GD 1.
			remitt["PaymtPurpose"].FirstChild.InnerText = "Rechnung 4711 vom 01.12.2026";
			FinTransmogrifierException x = Assert.Throws<FinTransmogrifierException>(() => builder.Build(remitt));
			Assert.Equal(FinTransmogrifierExceptionCode.ElementTooLong, x.Code);
			Assert.Equal(9, x.DEG);
			Assert.Equal(1, x.GD);

			XmlElement cancel = Order("CancelStandingOrder", "52");
			// Without OrderID, the cancel order lacks an element its syntax requires, giving
			// TooFewElements at DEG 11.
			cancel.RemoveChild(cancel["OrderID"]);
			x = Assert.Throws<FinTransmogrifierException>(() => builder.Build(cancel));
			Assert.Equal(FinTransmogrifierExceptionCode.TooFewElements, x.Code);
			Assert.Equal(11, x.DEG);
		}
	}
}
