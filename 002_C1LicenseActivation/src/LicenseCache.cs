/*
 * Caches, per thread, two licenses for product type T: a design-time one read from key and day
 * files under a machine-wide or per-user folder, and a run-time one. The run-time license comes
 * from a key saved in LicenseManager's context, or else from license resources embedded in loaded
 * assemblies, or else a placeholder. SaveLicenseKey writes the design-time key plus a date into a
 * LicenseContext in the form that LoadSaveLicense later splits apart. Embedded license lines carry
 * a secret that is matched against public key tokens, assembly names or module file names before
 * the license is accepted.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.IO;
using System.Text;

internal static class LicenseCache<T>
    where T : ProductInfo, new()
{
    #region Static Field

    /// <summary>
    /// 只是对运行环境为Design时的有效
    /// </summary>
    [ThreadStatic]
    private static ActivatedLicense<T> _designTimeLicense = null;

    /// <summary>
    /// Because of [ThreadStatic], each thread starts with null and runs the full lookup again on
    /// its first access.
    /// </summary>
    [ThreadStatic]
    private static ActivatedLicense<T> _runTimeLicense = null;

    #endregion

    #region LicensfileInfo, LicensContent, DesigncontextInfo

    public static ActivatedLicense<T> DesignTimeLicense
    {
        get
        {
            // LoadDesignTimeLicense returns a non-null object when it does not throw, so the files
            // are read at most once per successful load on each thread.
            if (_designTimeLicense == null)
            {
                _designTimeLicense = LoadDesignTimeLicense(new T());
            }
            return _designTimeLicense;
        }
    }

    public static ActivatedLicense<T> RunTimeLicense
    {
        get
        {
            if (_runTimeLicense == null)
            {
#pragma warning disable CA1416
                ActivatedLicense<T> saveLicense = null;
                try
                {
                    // LicenseManager.CurrentContext is cleared so the lookup reads the context
                    // LicenseManager supplies by default, then the caller's context is put back.
                    LicenseContext currentContext = LicenseManager.CurrentContext;
                    LicenseManager.CurrentContext = null;
                    saveLicense = LoadSaveLicense(LicenseManager.CurrentContext);
                    LicenseManager.CurrentContext = currentContext;
                }
                catch
                { }

                // The embedded license replaces the saved one only when there is no saved one, or
                // when the embedded one reports IsExpired; a failed saved license with no embedded
                // match is kept as is.
                if (saveLicense == null || saveLicense.Status == Phase.Failed)
                {
                    ActivatedLicense<T> newLicense = LoadInternalLicense(new T());
                    if (saveLicense == null || (newLicense != null && newLicense.IsExpired))
                    {
                        saveLicense = newLicense;
                    }
                }

                if (saveLicense == null)
                {
                    // A placeholder with a null key and DateTime.MinValue keeps the cache
                    // non-null, so later reads on this thread skip the whole search.
                    saveLicense = new ActivatedLicense<T>(null, true, DateTime.MinValue);
                }

                try
                {
                    // Diagnostics default to the license folder, and a report is written only when
                    // its folder already exists; any exception is swallowed so reporting cannot
                    // stop the license from being cached.
                    if (DiagnosticsReport.BaseDirectory == null)
                    {
                        DiagnosticsReport.BaseDirectory = GetLicenseFolder();
                    }
                    if (DiagnosticsReport.DiagnosticsFolderExists())
                    {
                        DiagnosticsReport.WriteReport(new T());
                    }
                }
                catch
                { }

                _runTimeLicense = saveLicense;
            }
            return _runTimeLicense;
#pragma warning restore CA1416
        }
    }

    internal static string GetLicenseFolder()
    {
        bool isWindows = true;
        // Unix, MacOSX and platform value 128 use the per-user LocalApplicationData folder; every
        // other platform uses the shared CommonApplicationData folder.
        switch (Environment.OSVersion.Platform)
        {
            case PlatformID.Unix:
            case PlatformID.MacOSX:
            case (PlatformID)128:
                isWindows = false;
                break;
        }
        var applicationData = Environment.GetFolderPath(isWindows ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData);
        var companyPath = Path.Combine(applicationData, StringResolver.LookupString(53488));
        return companyPath;
    }

    #region Load Startup/Common/Working License

    /// <summary>
    /// Both files sit under &lt;license folder&gt;/&lt;ProductId&gt;/; a missing file leaves its
    /// value null, and a missing or empty day file gives DateTime.MinValue as the expiry. The
    /// license is built with false as its second argument, unlike every run-time license here.
    /// </summary>
    private static ActivatedLicense<T> LoadDesignTimeLicense(T attribute)
    {
        string tHashKey = null;
        string tHashDay = null;

        string CommonPath = GetLicenseFolder();
        string tKeyPath = Path.Combine(CommonPath, attribute.ProductId.ToString(), StringResolver.LookupString(53498));
        if (File.Exists(tKeyPath))
        {
            tHashKey = File.ReadAllText(tKeyPath);
            if (!string.IsNullOrEmpty(tHashKey))
            {
                tHashKey = tHashKey.Trim();
            }
        }

        string tDayPath = Path.Combine(CommonPath, attribute.ProductId.ToString(), StringResolver.LookupString(53379));
        if (File.Exists(tDayPath))
        {
            tHashDay = File.ReadAllText(tDayPath);
            if (!string.IsNullOrEmpty(tHashDay))
            {
                tHashDay = tHashDay.Trim();
            }
        }

        DateTime tExpirydate = DoLoadLicense(attribute.ProductId, tHashDay);

        return new ActivatedLicense<T>(tHashKey, false, tExpirydate);
    }

    /// <summary>
    /// Each of the 8 output bytes comes from one pair of bytes in the two GUIDs. Both bytes of the
    /// pair are XORed with the product GUID; if the two results agree, that value is used,
    /// otherwise 0xFF. Example: 0xA0^0xB2 = 0x12 and 0x33^0x21 = 0x12 agree, so byte 0 is 0x12. An
    /// unparsable GUID or an invalid binary date is caught and gives DateTime.MinValue.
    /// </summary>
    private static DateTime DoLoadLicense(Guid clsId, string hashCode)
    {
        if (string.IsNullOrEmpty(hashCode))
        {
            return DateTime.MinValue;
        }

        DateTime expirydate = DateTime.MinValue;
        try
        {
            Byte[] clsBytes = clsId.ToByteArray();
            Byte[] cryptBytes = Guid.Parse(hashCode).ToByteArray();
            Int64 ret = 0x00L;
            for (int i = 0; i < 8; i++)
            {
                Int64 cryptbyte = 0xFFL;
                if ((clsBytes[2 * i] ^ cryptBytes[2 * i]) == (clsBytes[2 * i + 1] ^ cryptBytes[2 * i + 1]))
                {
                    cryptbyte = (Byte)(clsBytes[2 * i] ^ cryptBytes[2 * i]);
                }
                // Byte i fills bits 8i to 8i+7, so pair 0 sets the lowest byte of the value passed
                // to DateTime.FromBinary.
                ret |= (cryptbyte & 0xFF) << (8 * i);
            }
            expirydate = DateTime.FromBinary(ret);
        }
        catch
        { }
        return expirydate;
    }

    #endregion

    #region LicenseContext

    /// <summary>
    /// Write-only hook: assigning a context saves the current design-time key into it.
    /// </summary>
    public static LicenseContext WriteLicenseContextProp
    {
        set
        {
            SaveLicenseKey(value);
        }
    }

    /// <summary>
    /// Nothing is written when the design-time key is empty. The stored text is the binary date
    /// followed by the key, joined by a looked-up separator. LoadSaveLicense splits on ';' and
    /// requires exactly three parts, so the text is only read back when the joined string holds
    /// exactly two semicolons.
    /// </summary>
    public static void SaveLicenseKey(LicenseContext context)
    {
        ActivatedLicense<T> tLicense = DesignTimeLicense;
        string tSecretData = tLicense?.Key;
        if (string.IsNullOrEmpty(tSecretData))
        {
            return;
        }

        List<string> tSecretList = new List<string>();
        // A failed license is stored with DateTime.MinValue; any other status stores today's date.
        DateTime tExpirydate = (tLicense.Status == Phase.Failed) ? DateTime.MinValue : DateTime.Today;
        tSecretList.Add(tExpirydate.ToBinary().ToString(CultureInfo.InvariantCulture));
        tSecretList.Add(tSecretData);

        string tSavedPath = string.Join(StringResolver.LookupString(53385), tSecretList);

        // LicenseTypeProxy reports the product GUID as its AssemblyQualifiedName, so a context
        // that keys entries by that name files the key under the product id rather than T's real
        // name.
        context.SetSavedLicenseKey(new LicenseTypeProxy(), tSavedPath);
    }

    /// <summary>
    /// The context is first asked with no resource assembly. If that returns nothing, each loaded
    /// assembly is tried and the search stops at the first one with a key. A key from an assembly
    /// whose public key token differs from the entry assembly's is accepted only for a free
    /// edition, or when the license name contains a looked-up marker.
    /// </summary>
    private static ActivatedLicense<T> LoadSaveLicense(LicenseContext context)
    {
        bool skipAssemblyMatch = false;
        LicenseTypeProxy type = new LicenseTypeProxy();
        string savedLicense = context.GetSavedLicenseKey(type, null);
        if (string.IsNullOrEmpty(savedLicense))
        {
            Assembly currentAssembly = Assembly.GetEntryAssembly();
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                savedLicense = context.GetSavedLicenseKey(type, asm);
                if (!string.IsNullOrEmpty(savedLicense))
                {
                    if (CheckAssemblyMatch(asm, currentAssembly))
                    {
                        break;
                    }
                    skipAssemblyMatch = true;
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(savedLicense))
        {
            return null;
        }

        string[] items = savedLicense.Split(new char[] { ';' });
        if (items.Length != 3)
        {
            return null;
        }

        // A malformed date throws here; the empty catch in RunTimeLicense absorbs it and the
        // embedded search runs instead.
        DateTime expirydate = DateTime.FromBinary(long.Parse(items[0], CultureInfo.InvariantCulture));
        // Parts 1 and 2 are rejoined with a looked-up separator to form the license key.
        ActivatedLicense<T> saveLicense = new ActivatedLicense<T>(items[1] + StringResolver.LookupString(53387) + items[2], true, expirydate);
        if (skipAssemblyMatch)
        {
            bool skipRuntimeCheck = new T().IsFreeEdition;
            if (skipRuntimeCheck)
            {
                return saveLicense;
            }
            else
            {
                string licenseSecretData = saveLicense.LicenseName;
                if (!string.IsNullOrEmpty(licenseSecretData) && licenseSecretData.Contains(StringResolver.LookupString(53397)))
                {
                    return saveLicense;
                }
            }
            return null;
        }
        return saveLicense;
    }

    /// <summary>
    /// Search order: the entry assembly's own resources with no host check; then every loaded
    /// assembly, with the entry assembly as the host; then every assembly with no host, accepted
    /// only for a free edition or a license name holding a looked-up marker. Without an entry
    /// assembly, only the last search runs, and without that filter.
    /// </summary>
    private static ActivatedLicense<T> LoadInternalLicense(T attribute)
    {
        Assembly currentAssembly = Assembly.GetEntryAssembly();
        if (currentAssembly != null)
        {
            ActivatedLicense<T> license = LoadInternalLicense(attribute, currentAssembly, null);
            if (license != null)
            {
                return license;
            }
            license = LoadInternalLicense(attribute, currentAssembly);
            if (license != null)
            {
                return license;
            }

            license = LoadInternalLicense(attribute, null);
            if (license != null)
            {
                bool skipRuntimeCheck = attribute.IsFreeEdition;
                if (skipRuntimeCheck)
                {
                    return license;
                }
                else
                {
                    string licenseSecretData = license.LicenseName;
                    if (!string.IsNullOrEmpty(licenseSecretData) && licenseSecretData.Contains(StringResolver.LookupString(53402)))
                    {
                        return license;
                    }
                }
            }
            return null;
        }
        return LoadInternalLicense(attribute, null);
    }

    private static ActivatedLicense<T> LoadInternalLicense(T attribute, Assembly contextAssembly)
    {
        // The first license found wins, following the order that GetAssemblies returns.
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            ActivatedLicense<T> license = LoadInternalLicense(attribute, asm, contextAssembly);
            if (license != null)
            {
                return license;
            }
        }
        return null;
    }

    private static ActivatedLicense<T> LoadInternalLicense(T attribute, Assembly assembly, Assembly otherAssembly)
    {
        ActivatedLicense<T> license = null;
        // Dynamic assemblies are skipped because they do not expose manifest resources.
        if (assembly.IsDynamic)
        {
            return license;
        }

        foreach (string resource in assembly.GetManifestResourceNames())
        {
            // Only resources whose names end with a looked-up suffix are read; an exception on one
            // resource moves on to the next.
            if (!resource.EndsWith(StringResolver.LookupString(53423), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                Stream stream = assembly.GetManifestResourceStream(resource);
                license = LoadInternalLicense(attribute, assembly, otherAssembly, stream);
            }
            catch
            { }

            if (license != null)
            {
                break;
            }
        }

        return license;
    }

    private static ActivatedLicense<T> LoadInternalLicense(T attribute, Assembly assembly, Assembly otherAssembly, Stream asmInternalLicense)
    {
        List<string> lines = new List<string>();
        using (var reader = new StreamReader(asmInternalLicense))
        {
            while (!reader.EndOfStream)
            {
                lines.Add(reader.ReadLine());
            }
        }

        // The first non-empty line that starts with the product GUID string, compared
        // case-insensitively, is the one used; later matching lines are ignored.
        var CommonHashCode = attribute.ProductId.ToString();
        string line = null;
        foreach (string l in lines)
        {
            if (string.IsNullOrEmpty(l))
            {
                continue;
            }

            if (l.StartsWith(CommonHashCode, StringComparison.OrdinalIgnoreCase))
            {
                line = l;
                break;
            }
        }

        if (string.IsNullOrEmpty(line))
        {
            return null;
        }
        return DoLoadInternalLicense(assembly, otherAssembly, line);
    }

    /// <summary>
    /// A line needs exactly five ';'-separated fields: product id, binary expiry date, a Base64
    /// UTF-8 secret, and two parts that are rejoined into the license key.
    /// </summary>
    private static ActivatedLicense<T> DoLoadInternalLicense(Assembly assembly, Assembly otherAssembly, string line)
    {
        string[] items = line.Split(new char[] { ';' });
        if (items.Length != 5)
        {
            return null;
        }

        DateTime expirydate = DateTime.FromBinary(long.Parse(items[1], CultureInfo.InvariantCulture));

        byte[] secretByte = Convert.FromBase64String(items[2]);
        string secret = Encoding.UTF8.GetString(secretByte);
        var secretData = items[3] + StringResolver.LookupString(53431) + items[4];
        if (CheckAssemblyMatch(assembly, otherAssembly, secret))
        {
            return new ActivatedLicense<T>(secretData, true, expirydate);
        }
        else if (otherAssembly != null
            && CheckAssemblyMatch(assembly, null, secret)
            && CheckAssemblyMatch(assembly, otherAssembly))
        {
            return new ActivatedLicense<T>(secretData, true, expirydate);
        }
        return null;
    }

    /// <summary>
    /// With a host, the secret must begin with the host's public key token, or with its simple
    /// name, followed by a looked-up separator. That prefix is removed, and what is left must equal
    /// the assembly's token or match one of its file or module names.
    /// </summary>
    private static bool CheckAssemblyMatch(Assembly asm, Assembly otherAsm, string secret)
    {
        string publickeyToken;
        if (otherAsm != null)
        {
            bool checkResult = false;
            string publickeyTokenHosted = GetPublicKeyToken(otherAsm);
            if (!string.IsNullOrEmpty(publickeyTokenHosted))
            {
                checkResult = CheckAssemblyMatch(ref secret, publickeyTokenHosted);
            }

            if (!checkResult)
            {
                var assemblyName = otherAsm.GetName().Name;
                if (!string.IsNullOrEmpty(assemblyName))
                {
                    checkResult = CheckAssemblyMatch(ref secret, assemblyName);
                }
            }

            if (!checkResult)
            {
                return false;
            }
        }

        publickeyToken = GetPublicKeyToken(asm);
        if (!string.IsNullOrEmpty(publickeyToken) && secret.Equals(publickeyToken, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return CheckAssemblyContains(asm, secret);
    }

    /// <summary>
    /// For the entry assembly with an empty CodeBase, the process's first command-line argument is
    /// also compared by file name. Each loaded module is then compared by name, and names with a
    /// looked-up prefix and suffix are replaced by the module's ScopeName.
    /// </summary>
    private static bool CheckAssemblyContains(Assembly asm, string secret)
    {
        secret = NormalizeName(secret);
        if (string.IsNullOrEmpty(asm.GetName().CodeBase) && asm == Assembly.GetEntryAssembly())
        {
            string[] arguments = Environment.GetCommandLineArgs();
            if (arguments != null && arguments.Length >= 1 && string.Compare(NormalizeName(new FileInfo(arguments[0]).Name), secret, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }
        foreach (Module module in asm.GetLoadedModules())
        {
            string moduleName = NormalizeName(module.Name);
            if (moduleName.StartsWith(StringResolver.LookupString(53425)) && moduleName.EndsWith(StringResolver.LookupString(53427)))
            {
                moduleName = NormalizeName(module.ScopeName);
            }
            if (string.Compare(moduleName, secret, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// BitConverter.ToString yields upper-case hex byte pairs, and the looked-up text is removed
    /// from them. An unsigned assembly, or any exception such as a null assembly, gives an empty
    /// string.
    /// </summary>
    private static string GetPublicKeyToken(Assembly asm)
    {
        try
        {
            byte[] array = asm.GetName().GetPublicKeyToken();
            if (array != null && array.Length > 0)
            {
                return BitConverter.ToString(array).Replace(StringResolver.LookupString(53437), string.Empty);
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns true only when the first assembly has a token and the other's token equals it,
    /// ignoring case.
    /// </summary>
    private static bool CheckAssemblyMatch(Assembly asm, Assembly otherAssembly)
    {
        var publickeyToken = GetPublicKeyToken(asm);
        if (!string.IsNullOrEmpty(publickeyToken))
        {
            var publickeyTokenHosted = GetPublicKeyToken(otherAssembly);
            if (string.Compare(publickeyToken, publickeyTokenHosted, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// On a match the prefix is cut from key through ref, so the caller goes on to compare only the
    /// remainder; an empty name counts as a match and leaves key unchanged.
    /// </summary>
    private static bool CheckAssemblyMatch(ref string key, string asmName)
    {
        if (string.IsNullOrEmpty(asmName))
        {
            return true;
        }

        string prefix = asmName + StringResolver.LookupString(53439);
        if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            key = key.Substring(prefix.Length);
            return true;
        }
        return false;
    }

    private static string NormalizeName(string name)
    {
        // The cut is a fixed four characters, so it relies on both looked-up suffixes being
        // exactly that long.
        if (name.EndsWith(StringResolver.LookupString(53433), StringComparison.OrdinalIgnoreCase) || name.EndsWith(StringResolver.LookupString(53318), StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 4);
        }
        return name;
    }

    #endregion

    #endregion

    /// <summary>
    /// Stands in for T when talking to LicenseContext, changing only the name the key is stored
    /// under; each read builds a new T to get the ProductId.
    /// </summary>
    private class LicenseTypeProxy : TypeDelegator
    {
        public LicenseTypeProxy() : base(typeof(T))
        {
        }

        public override string AssemblyQualifiedName => new T().ProductId.ToString();
    }
}
