using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using Galvira.Crypto;
using Galvira.Gosub;
using Galvira.FinLicense;
using Galvira.FinModel;
using Galvira.LanteNo;


/**
 * Singleton class that represents the program/app itself, rather than the UI.
 * Supports applications-wide functions, such as accessing resources and model/db.
 *
 * For all applications, there is a Binding. For a consumer app, this is equivalent
 * to an OEM Product and Branding. This class reads and sets these values.
 **/

internal class FinApplication
{
    private FinApplication()
    {
        m_aAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        AssemblyName aAssemblyInfo = m_aAssembly.GetName();

        m_sCaption = aAssemblyInfo.Name;
        // CodeBase gives the directory of the running assembly, which is where Branding.xml,
        // Branding.lic and the .wav sounds are looked up.
        m_sAppPath = Path.GetDirectoryName(new Uri(aAssemblyInfo.CodeBase).LocalPath);
    }


    // Accessors and Properties:

    // Current binding
    internal static Assembly
    Assembly            { get { return g_aSingleton.m_aAssembly; } }

    internal static string
    Caption             { get { return g_aSingleton.m_sCaption; } }

    // Application location, e.g. \Program Files\XXX.
    internal static string
    AppPath             { get { return g_aSingleton.m_sAppPath; } }

    internal static string
    AppBaseName         { get { return g_aSingleton.m_aOEM.AppBaseName; } }

    // Data location, e.g. \Program Files\XXX. Configurable.
    internal static string
    DataPath
    {
        get
        {
            // Only a null cache triggers the registry read, so a missing value is read again on
            // every access.
            if (g_aSingleton.m_sDataPath == null)
            {
                g_aSingleton.m_sDataPath = GetRegistryValue("DataPath");
            }
            
            return g_aSingleton.m_sDataPath;
        }

        set
        {
            g_aSingleton.m_sDataPath = value;

            // Null removes the stored path rather than writing an empty value.
            if (value == null)
            {
                DeleteRegistryValue("DataPath");
            }
            else
            {
                SetRegistryValue("DataPath", g_aSingleton.m_sDataPath);
            }
        }
    }

    // Cached global containers of UI elements useful to classes at any point in the
    // app object hierarchy for quick, easy access.
    internal static LanteNoViews
    Views
    {
        get
        {
            if (g_aSingleton.m_aViews == null)
            {
                // Created on first use so views exist only once something asks for them.
                g_aSingleton.m_aViews = new LanteNoViews();
            }

            return g_aSingleton.m_aViews;
        }
    }

    internal static LanteNoOEM
    OEM         { get { return g_aSingleton.m_aOEM; } }

    internal static License
    License     { get { return g_aSingleton.m_aLicense; } }

    internal static Model
    Model       { get { return g_aSingleton.m_aModel; } }

    internal static LanteNoMainForm
    Controller  { get { return g_aSingleton.m_aMainForm; } }


    // Public Methods:

    internal static Stream
    GetResourceStream(string sResourceName)
    {
        return g_aSingleton.m_aAssembly.GetManifestResourceStream(sResourceName);
    }

    internal static Icon
    GetIcon(string sResourceName, int nWidth, int nHeight)
    {
        Icon aIcon = null;

        using (Stream aResourceStream = GetResourceStream(sResourceName))
        {
            // Note: Stream size should be >= width x height for Pocket PC WinCE version
            aIcon = new Icon(aResourceStream, nWidth, nHeight);

            aResourceStream.Close();
        }

        return aIcon;
    }

    internal static void
    SetModel(Model aModel)
    {
        g_aSingleton.m_aModel = aModel;
    }

    // Delete all user data, so that we're back to new user unregistered state.
    internal static void
    SelfDestruct()
    {
        try
        {
            // Do this first, no secret data in registry (to ensure privacy)
            Directory.Delete(FinApplication.DataPath, true);
        }
        finally
        {
            DeleteRegistryValue("Crypt");
            DeleteRegistryValue("DataPath");   // Contains no secret data
            DeleteRegistryValue("PassHash");
            DeleteRegistryValue("Attempts");
            DeleteRegistryValue("CurrentViewID");
            DeleteRegistryValue("CurrentAcct");
            DeleteRegistryValue("CurrentTopItem");
        }
    }


    // User Interface

    internal static DialogResult
    ShowErrorBox(string sMessage)
    {
        return MessageBox.Show
        (
            sMessage,
            g_aSingleton.m_sCaption,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation,
            MessageBoxDefaultButton.Button1
        );
    }

    internal static DialogResult
    ShowError(string sResName)
    {
        return ShowErrorBox(Txt.Get(sResName));
    }

    internal static DialogResult ShowMessageBox(string sMessage)
    {
        MessageBoxButtons aMessageBoxButtons;
        MessageBoxIcon aMessageBoxIcon;
        MessageBoxDefaultButton aMessageBoxDefaultButton;
        // An empty message throws here, since index -1 is out of range. The last character picks
        // the buttons: "!" gives OK/Cancel with Cancel as default, "?" gives Yes/No, anything else
        // gives OK only.
        switch (sMessage[sMessage.Length - 1])
        {
            case '!':
                aMessageBoxButtons = MessageBoxButtons.OKCancel;
                aMessageBoxIcon = MessageBoxIcon.Exclamation;
                aMessageBoxDefaultButton = MessageBoxDefaultButton.Button2;
                break;
            case '?':
                aMessageBoxButtons = MessageBoxButtons.YesNo;
                aMessageBoxIcon = MessageBoxIcon.Question;
                aMessageBoxDefaultButton = MessageBoxDefaultButton.Button1;
                break;
            default:
                aMessageBoxButtons = MessageBoxButtons.OK;
                aMessageBoxIcon = MessageBoxIcon.Information;
                aMessageBoxDefaultButton = MessageBoxDefaultButton.Button1;
                break;
        }

        return MessageBox.Show
        (
            sMessage,
            g_aSingleton.m_sCaption,
            aMessageBoxButtons,
            aMessageBoxIcon,
            aMessageBoxDefaultButton
        );
    }

    internal static DialogResult
    ShowMessage(string sResName)
    {
        return ShowMessageBox(Txt.Get(sResName));
    }

    // General error file - applies to whole app, not just any class
    internal static void
    TraceMessage(string sMessage)
    {
        try
        {
            // Logging must never throw, so every failure, including an unwritable root folder, is
            // swallowed.
            StreamWriter aWriter = File.AppendText(_GetErrorFilename());

            aWriter.WriteLine(sMessage);
            aWriter.Flush();
            aWriter.Close();
        }
        catch
        {
            // Pocket PC tripping if we can't write to \
        }
    }

    internal static void
    TraceException(Exception x, string sMethodName)
    {
        try
        {
            DateTime aNow = DateTime.Now;
            StreamWriter aWriter = File.AppendText(_GetErrorFilename());

            // Each entry starts with a dashed line and local date and time so entries in the
            // shared appended file can be told apart.
            aWriter.WriteLine("---------- {0} {1}", aNow.ToShortDateString(), aNow.ToLongTimeString());
            aWriter.WriteLine("Exception in {0}: {1}", sMethodName, x.ToString());
            aWriter.Flush();
            aWriter.Close();
        }
        catch
        {
            // Pocket PC tripping if we can't write to \
        }
    }

    // General error file - applies to whole app, not just any class
    static string
    _GetErrorFilename()
    {
        // Before branding is loaded, or if it sets no base name, errors go to the fixed default
        // file beside the program (the device root on the Pocket PC).
        if (g_aSingleton.m_aOEM != null && g_aSingleton.m_aOEM.AppBaseName != null)
        {
            return Path.Combine(g_aSingleton.m_sAppPath, g_aSingleton.m_aOEM.AppBaseName + "Error.txt");
        }
        else
        {
            return Path.Combine(g_aSingleton.m_sAppPath, "LanteNoError.txt");
        }
    }

    internal static void
    PlaySound(string sSoundName)
    {
        // Sound plays only while bit 4 of GosubSound.Mute is set, so the name reads inverted: a
        // set bit enables playback.
        if ((GosubSound.Mute & 4) != 0)
        {
            GosubSound.PlaySound(Path.Combine(g_aSingleton.m_sAppPath, sSoundName + ".wav"));
        }
    }


    // Main Entry point

    [STAThread]
    static void Main()
    {
        try
        {
            // Any exception from startup or from the message loop lands here, is logged, and ends
            // the app with a fixed German notice that asks the user to soft-reset the device.
            g_aSingleton._Run();
        }
        catch (Exception x)
        {
            FinApplication.TraceException(x, "Main");

            MessageBox.Show
            (
                "Ein unbehandelter schwerer Fehler ist aufgetreten. " +
                "Das Programm muss leider beendet werden. " +
                "Setzen Sie Ihren Pocket PC vor der weiteren Nutzung zurück (Soft-Reset). " +
                "Wir bitten um Entschuldigung. ",
                FinApplication.Caption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1
            );
        }
    }

    void _Run()
    {
        // Get the OEM Branding:

        // First instantiate the default.
        m_aOEM = new LanteNoOEM();

        // If a Branding assembly is present then we use this instead. This way we can
        // have customized versions of LanteNo, while using the same codebase.
        String sBrandingName = Path.Combine(m_sAppPath, "Branding.xml");
        if (File.Exists(sBrandingName))
        {
            m_aOEM.LoadBranding(sBrandingName);
        }

        // Registry:
        m_sRegKeyName = "Software" + @"\" + m_aOEM.AppPublisher + @"\" + m_aOEM.AppBaseName;
        GosubRegistryKey aKey = GosubRegistryKey.Create(GosubRegistryKey.HKEY_CURRENT_USER, m_sRegKeyName);
        if (aKey == null)
        {
            // Creating the key up front means the helpers below can open it with the constructor
            // instead of Create.
            throw new ApplicationException("Failed to create registry key!");
        }
        aKey.Close();


        // Licensing:
        m_aLicense = new License(m_aOEM.OemName, m_aOEM.Brand);

        // If there's a Brand License in the Application Path, then activate that:
        String sLicenseFile = Path.Combine(m_sAppPath, "Branding.lic");
        if (File.Exists(sLicenseFile))
        {
            // If Activation failed, then the application must be terminated
            if (!m_aLicense.ActivateBrandingLicense(sLicenseFile))
            {
                // Returning without running the form ends the process quietly; no message is shown
                // here.
                return;
            }
        }

        // Run UI:
        m_aMainForm = new LanteNoMainForm();
        Application.Run(m_aMainForm);
    }

    // Called before app UI is started.
    internal static string
    GetRegistryValue(string sValueName)
    {
        string sValue;

        using (GosubRegistryKey aKey = new GosubRegistryKey(GosubRegistryKey.HKEY_CURRENT_USER, g_aSingleton.m_sRegKeyName))
        {
            sValue = aKey.QueryStringValue(sValueName);
        }

        return sValue;
    }

    // Called before app UI is started.
    internal static void
    SetRegistryValue(string sValueName, string sValue)
    {
        byte[] aData = Encoding.Unicode.GetBytes (sValue);

        using (GosubRegistryKey aKey = new GosubRegistryKey(GosubRegistryKey.HKEY_CURRENT_USER, g_aSingleton.m_sRegKeyName))
        {
            // Values are stored as UTF-16 bytes under the Credentials type; a null value throws in
            // GetBytes, which is why the DataPath setter deletes instead of setting null.
            aKey.SetValue(sValueName, GosubRegistryKey.Type.Credentials, aData);
        }
    }

    // Called before app UI is started.
    internal static void
    DeleteRegistryValue(string sValueName)
    {
        using (GosubRegistryKey aKey = new GosubRegistryKey(GosubRegistryKey.HKEY_CURRENT_USER, g_aSingleton.m_sRegKeyName))
        {
            aKey.DeleteValue(sValueName);
        }
    }


    // Data:
    private static FinApplication
    g_aSingleton = new FinApplication();

    private Assembly
    m_aAssembly;            // info about .NET file

    private string
    m_sCaption;             // Application

    private string
    m_sAppPath;             // Where we started

    private LanteNoOEM
    m_aOEM;

    private string
    m_sRegKeyName;          // "Software\<Publisher>\<AppBaseName>"

    private string
    m_sDataPath;            // "DataPath"

    private License
    m_aLicense;

    private Model
    m_aModel;

    private LanteNoViews
    m_aViews;

    private LanteNoMainForm
    m_aMainForm;
}
