/*
 * Decides whether the application may run, using a registered owner name, a stored license key and
 * a trial period counted from a first-run "welcome" date. The constructor loads that date from the
 * registry, or stores today's date on the first run. GetLicenseStatus collects owner, trial, key
 * and validity flags, and EnforceLicense turns them into a run/stop decision. CheckLicenseKey
 * accepts either a short numeric key computed by _ComputeRpnKey or a 20-character grouped key
 * derived from a RIPEMD-160 digest of salt and lower-cased owner name. ActivateBrandingLicense
 * licenses a branded build from a key file on its first start.
 */
namespace Galvira.FinLicense {
  using System;
  using System.Security;
  using System.IO;
  using System.Text;

  using Galvira.Crypto;
  using Galvira.Gosub;

  internal class License {

    /// <summary>
    /// Set only when the constructor had to create the welcome entry, so callers can tell a first
    /// run from a later one.
    /// </summary>
    private bool               m_fNewWelcome;
    private DateTime           m_tWelcomeDate;
    private string             m_sLicenseSalt;
    private string             m_sBrand;
    /// <summary>
    /// 32 symbols, so the low five bits of any byte index it; I, O, 0 and 9 are left out, and
    /// FormatLicenseKey drops them from user input.
    /// </summary>
    private const string CHARMAP = "ABCDEFGHJKLMNPQRSTUVWXYZ12345678";
    private const int TRIALDAYS = 30;
    /// <summary>
    /// XOR mask for the stored welcome ticks; encode and decode apply the same mask, so applying it
    /// twice restores the original ticks.
    /// </summary>
    private const long CmWelcomeCodeMagic = 3344425527670686609L;

    /// <summary>
    /// Reads the welcome date once per instance; every trial calculation below uses that cached
    /// value rather than the registry.
    /// </summary>
    internal License(string sLicenseSalt, string sBrand) {
      m_sLicenseSalt = sLicenseSalt;
      m_sBrand = sBrand;
      string sWelcome = FinApplication.GetRegistryValue("Welcome");
      if (sWelcome != null && sWelcome.Length > 0) {
        // A leading '=' marks the masked Base64 form written by _EncodeWelcome.
        if (sWelcome[0] == '=') {
          m_tWelcomeDate = _DecodeWelcome(sWelcome);
        }
        else {
          // Any other non-empty value must be a plain date such as 2000-01-31; a value in any
          // other shape makes ParseExact throw out of the constructor.
          m_tWelcomeDate = DateTime.ParseExact(sWelcome, "yyyy-MM-dd", null);
        }
      }
      else {
        // No entry yet, so today becomes the start of the trial and is saved in masked form for
        // later runs.
        m_tWelcomeDate = DateTime.Today;
        FinApplication.SetRegistryValue("Welcome", _EncodeWelcome(m_tWelcomeDate));
        m_fNewWelcome = true;
      }
    }

    /// <summary>
    /// Reads the owner info again on each access; a name that is blank after trimming is reported
    /// as null, the same as a failed read.
    /// </summary>
    internal string OwnerName {
      get {
        GosubOwnerInfo aOwner = new GosubOwnerInfo();
        if (aOwner.Read()) {
          string sName = aOwner.Name;
          if (sName != null) {
            sName = sName.Trim();
            if (sName == "") { sName = null; }
          }
          return sName;
        }
        return null;
      }
    }

    internal string OwnerEMail {
      get {
        GosubOwnerInfo aOwner = new GosubOwnerInfo();
        if (aOwner.Read()) {
          string sEMail = aOwner.Email;
          if (sEMail != null) {
            sEMail = sEMail.Trim();
            if (sEMail == "") { sEMail = null; }
          }
          return sEMail;
        }
        return null;
      }
    }

    internal DateTime Welcome {
      get { 
        return m_tWelcomeDate;
      }
    }

    internal bool NewWelcome {
      get { 
        return m_fNewWelcome;
      }
    }

    internal string LicenseKey {
      get { 
        string sLicenseKey = FinApplication.GetRegistryValue("LicenseKey");
        // An empty stored value counts as no key.
        if (sLicenseKey == "") { sLicenseKey = null; }
        return sLicenseKey;
      }
      set {
        if (value == null || value.Length == 0) {
          FinApplication.DeleteRegistryValue("LicenseKey");
        }
        else {
          string sLicenseKey = value.Trim();
          // Keys of 20 characters or more are normalised into grouped form before storing; shorter
          // ones, such as a five-digit numeric key, are stored trimmed but otherwise unchanged.
          if (sLicenseKey.Length >= 20) {
            sLicenseKey = License.FormatLicenseKey(value);
          }
          FinApplication.SetRegistryValue("LicenseKey", sLicenseKey);
        }
      }
    }

    /// <summary>
    /// On first startup, perform the "brand" licensing and delete the license file.
    /// </summary>
    internal bool ActivateBrandingLicense(string sBrandingLicFilename) {
      if (m_sBrand == null) {
        return true;  // just to be safe
      }
      if (LicenseKey != null) {
        return true;
      }

      // Check that the code in the "lic" file computes correctly.

      string sLicenseKey;
      // Only the first line of the key file is used as the key.
      using (StreamReader aReader = new StreamReader(sBrandingLicFilename)) {
        sLicenseKey = aReader.ReadLine();
      }
      if (OwnerName == null) {
        FinApplication.ShowError("License_ActivateOwner");
        return false;
      }

      // In a branded build, the file's key must equal the key computed with the brand as the name
      // and the license salt as the salt.
      string sCheckKey = License.ComputeLicenseKey(
        m_sBrand,
        m_sLicenseSalt
      );
      if (sLicenseKey != sCheckKey) {
        return false;
      }

      // Store the license code and delete the input file.

      DoLicense();
      File.Delete(sBrandingLicFilename);
      return true;
    }

    /// <summary>
    /// Stores a key computed from the current owner name; with a brand set, the brand is used as
    /// the salt, which matches what CheckLicenseKey expects later.
    /// </summary>
    internal void DoLicense() {
      string sOwnerName = OwnerName;
      if (sOwnerName != null && sOwnerName.Length > 0) {
        LicenseKey = ComputeLicenseKey(sOwnerName);
      }
    }

    /// <summary>
    /// Returns true if program is licensed to run.
    /// </summary>
    internal bool EnforceLicense(DateTime tModelDate) {
      // A valid license wins outright; otherwise the trial must still be running and the model
      // date must not be earlier than the welcome date.
      LicenseStatus eStatus = GetLicenseStatus();
      if ((eStatus & LicenseStatus.Licensed) != 0) {
        return true;
      }
      if ((eStatus & LicenseStatus.TrialPeriod) == 0) {
        FinApplication.ShowError("License_Enforce");
        return false;
      }
      // A model date before the trial start suggests the clock or the welcome entry was set back.
      if (tModelDate < m_tWelcomeDate) {  // possible date manipulation
        FinApplication.ShowError("License_Enforce");
        return false;
      }
      return true;
    }

    internal LicenseStatus GetLicenseStatus() {
      LicenseStatus eStatus = LicenseStatus.Unknown;
      string sOwnerName = OwnerName;
      if (sOwnerName != null) {
        eStatus |= LicenseStatus.OwnerName;
      }
      int nTrialDays = GetRemainingTrialDays();
      if (nTrialDays > 0) {
        eStatus |= LicenseStatus.TrialPeriod;
      }
      string sLicenseKey = LicenseKey;
      if (sLicenseKey != null) {
        eStatus |= LicenseStatus.LicenseKey;
      }
      if (
        sOwnerName != null
        && sLicenseKey != null
        && CheckLicenseKey(sLicenseKey, sOwnerName)
      ) {
        eStatus |= LicenseStatus.Licensed;
      }
      return eStatus;
    }

    /// <summary>
    /// Example: a welcome date 10 days ago gives 30 - 10 = 20; on day 30 and later the result is 0
    /// or negative, so the TrialPeriod flag is not set; a welcome date in the future returns -1.
    /// </summary>
    internal int GetRemainingTrialDays() {
      DateTime tToday = DateTime.Today;
      if (m_tWelcomeDate > tToday) {
        return -1;
      }
      return (int) m_tWelcomeDate.AddDays(TRIALDAYS).Subtract(tToday).Days;
    }

    internal bool CheckLicenseKey(string sLicenseKey, string sOwnerName) {
      if (
        sLicenseKey == null || sLicenseKey == ""
        || sOwnerName == null || sOwnerName == ""
      ) {
        return false;
      }
      // Numeric key scheme, only when the OEM configures a non-zero salt: the 16-bit checksum is
      // padded with zeros to five digits, for example 42 becomes "00042", and compared with the
      // key.
      if (FinApplication.OEM.RpnKey != 0 && sLicenseKey.Length == 5) {
        ushort nOwnerKey = _ComputeRpnKey(sOwnerName, (ushort) FinApplication.OEM.RpnKey);
        string sOwnerKey = string.Format("{0:D5}", nOwnerKey);
        if (sOwnerKey == sLicenseKey) {
          return true;
        }
      }
      // Otherwise the key is normalised first, so case, spacing and dash placement in the user's
      // input do not affect the comparison.
      if (sLicenseKey.Length < 20) {
        return false;
      }
      string sCheckKey = FormatLicenseKey(sLicenseKey);
      string sOwnerKey2 = ComputeLicenseKey(sOwnerName);
      if (sCheckKey == sOwnerKey2) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Example: "abcdefghjklmnpqrstuvw" becomes "ABCD-EFGH-JKLM-NPQR-STUV"; characters outside
    /// CHARMAP are skipped, a dash goes before every fourth kept character, and the 21st kept
    /// character is dropped.
    /// </summary>
    internal static string FormatLicenseKey(string sLicenseKey) {
      StringBuilder aBuffer = new StringBuilder(24);
      sLicenseKey = sLicenseKey.Trim();
      int nCount = 0;
      for (int i = 0; i< sLicenseKey.Length; i++) {
        char c = char.ToUpper(sLicenseKey[i]);
        if (CHARMAP.IndexOf(c) >= 0) {
          if (nCount > 0 && (nCount & 3) == 0) {
            aBuffer.Append('-');
          }
          aBuffer.Append(c);
          nCount++;
          if (nCount >= 20) {
            break;
          }
        }
      }
      return aBuffer.ToString();
    }

    internal string ComputeLicenseKey(string sOwnerName) {
      // The brand, when present, takes the place of the license salt.
      string sLicenseSalt = (m_sBrand != null) ? m_sBrand : m_sLicenseSalt;
      return License.ComputeLicenseKey(sOwnerName, sLicenseSalt);
    }

    internal static string ComputeLicenseKey(
      string sOwnerName,
      string sLicenseSalt
    ) {
      // The name is lower-cased, so owner names that differ only in case produce the same key.
      string lowOwnerName = sOwnerName.ToLower();
      byte[] aHash = _ComputeLicenseHash(
        lowOwnerName,
        sLicenseSalt
      );
      StringBuilder aBuffer = new StringBuilder(24);
      for (int i = 0; i < aHash.Length; i++) {
        // One character per digest byte from its low five bits, with the same dash grouping as
        // FormatLicenseKey, so both produce strings of the same shape.
        char c = CHARMAP[aHash[i] & 31];
        if (i > 0 && (i & 3) == 0) {
          aBuffer.Append('-');
        }
        aBuffer.Append(c);
      }
      string sLicenseKey = aBuffer.ToString();
      return sLicenseKey;
    }

    /// <summary>
    /// Reverses _EncodeWelcome: removes the '=' prefix, decodes the Base64, reads eight bytes as
    /// ticks and removes the mask.
    /// </summary>
    private static DateTime _DecodeWelcome(string sWelcomeCode) {
      byte[] aCodeBytes = Convert.FromBase64String(sWelcomeCode.Substring(1));
      long nMagicTicks = BitConverter.ToInt64(aCodeBytes, 0);
      DateTime dtWelcome = new DateTime(nMagicTicks ^ CmWelcomeCodeMagic);
      return dtWelcome;
    }

    private static string _EncodeWelcome(DateTime tWelcomeDate) {
      long nMagicTicks = tWelcomeDate.Ticks ^ CmWelcomeCodeMagic;
      byte[] aCodeBytes = BitConverter.GetBytes(nMagicTicks);
      string sWelcomeCode = "="
        + Convert.ToBase64String(aCodeBytes, 0, 8);
      return sWelcomeCode;
    }

    /// <summary>
    /// The fixed prefix, the salt and then the name are hashed in that order as UTF-16 bytes;
    /// changing the order or the encoding changes every key.
    /// </summary>
    private static byte[] _ComputeLicenseHash(
      string sOwnerName,
      string sLicenseSalt
    ) {
      byte[] vsMagic = new byte[]{
        0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00
      };
      byte[] b2 = System.Text.Encoding.Unicode.GetBytes(sLicenseSalt);
      byte[] b3 = System.Text.Encoding.Unicode.GetBytes(sOwnerName);

      CryRipeMD160 aHasher = new CryRipeMD160();
      aHasher.HashCore(vsMagic);
      aHasher.HashCore(b2);
      aHasher.HashCore(b3);
      byte[] aDigest = aHasher.HashFinal();

      return aDigest;
    }

    /// <summary>
    /// Produces a 16-bit checksum; the casts keep each step within 16 bits, so high bits are
    /// discarded.
    /// </summary>
    private ushort _ComputeRpnKey(string sOwnerName, ushort nSalt) {
      ushort nChecksum = 0;

      // Names longer than 10 characters keep only their first five and last five characters, for
      // example "abcdefghijkl" becomes "abcdehijkl".
      if (sOwnerName.Length > 10) {
        sOwnerName = sOwnerName.Substring(0,5)
          + sOwnerName.Substring(sOwnerName.Length-5);
      }
      for (int i = 0; i < sOwnerName.Length; i++) {
        ushort c = sOwnerName[i];
        c |= 0x20;  // Grossbuchstaben in Kleinbuchstaben umwandeln
        c *= 17333;
        // Shifting left before each XOR makes the result depend on the order of the characters,
        // not only on which characters appear.
        nChecksum = (ushort) (nChecksum << 1);
        nChecksum = (ushort) (nChecksum ^ nSalt);
        nChecksum = (ushort) (nChecksum ^ c);
      }
      return nChecksum;
    }
  }
}
