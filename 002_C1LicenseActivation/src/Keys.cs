using System;
using System.Globalization;
using System.IO;
using System.Reflection;

/// <summary>
/// Base class for representing products.
/// </summary>
internal abstract class ProductInfo
{
    /// <summary>
    /// Product identifier.
    /// </summary>
    public abstract Guid ProductId { get; }

    /// <summary>
    /// Product name.
    /// </summary>
    public abstract string ProductName { get; }

    /// <summary>
    /// Product version.
    /// </summary>
    public abstract Version ProductVersion { get; }

    /// <summary>
    /// Value indicating whether the product is a free edition.
    /// </summary>
    public virtual bool IsFreeEdition
    {
        get { return false; }
    }

    #region object model

    /// <summary>
    /// Determines whether the specified <see cref="Object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="Object" /> to compare with this instance.</param>
    /// <returns>bool - true if the specified <see cref="Object" /> is equal to this instance; otherwise, false.</returns>
    public override bool Equals(object obj)
    {
        // Products are equal when their ProductId matches, whatever their concrete type.
        var pk = obj as ProductInfo;
        return pk != null && this.ProductId == pk.ProductId;
    }

    /// <summary>
    /// Serves as a hash function for a particular type. <see cref="GetHashCode" /> is suitable for use in hashing algorithms and data structures like a hash table.
    /// </summary>
    /// <returns>A hash code for this instance.</returns>
    public override int GetHashCode()
    {
        // Hashes the same ProductId that Equals compares, so equal products share a hash code.
        return this.ProductId.GetHashCode();
    }

    #endregion
}

/// <summary>
/// Contains information about the license of a product.
/// </summary>
internal class ActivatedLicense<T> : ILicenseInfo<T> where T : ProductInfo, new()
{
    #region ** fields

    private bool _isActivated;
    private string _key;
    private bool _isTrial;
    private DateTime _expiryDate;

    #endregion

    #region ** object model

    /// <summary>
    /// Gets the <see cref="Phase" />.
    /// </summary>
    public Phase Status
    {
        get
        {
            Phase status;
            string exportString;
            // Every read re-parses the key and verifies its signature again, so repeated reads
            // repeat that cost.
            this.GetStatus(out status, out exportString);
            return status;
        }
    }

    /// <summary>
    /// Gets the status message.
    /// </summary>
    public string StatusMessage
    {
        get
        {
            Phase status;
            string exportString;
            this.GetStatus(out status, out exportString);
            return exportString;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the license is blocked.
    /// </summary>
    public bool IsBlocked
    {
        // Record is rebuilt on every access and is null when the key is missing, invalid or for
        // another product.
        get { return Record.Blocked; }
    }

    /// <summary>
    /// Gets the licensee of the license.
    /// </summary>
    public string ProductCode
    {
        get
        {
            if (Record != null)
            {
                return Record.Licensee;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the e-mail of the license.
    /// </summary>
    public string LicenseName
    {
        get
        {
            if (Record != null)
            {
                return Record.Email;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the signature of the license.
    /// </summary>
    public string LicenseKey
    {
        get
        {
            if (Record != null)
            {
                return Record.Signature;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the key code of the license.
    /// </summary>
    public string Edition
    {
        get
        {
            if (Record != null)
            {
                return Record.KeyCode;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the license is activated.
    /// </summary>
    public bool IsActivated
    {
        get { return this._isActivated; }
        set { this._isActivated = value; }
    }

    /// <summary>
    /// Gets the machine name for display.
    /// </summary>
    public string Version
    {
        get
        {
            if (Record == null)
            {
                return string.Empty;
            }
            // Offline keys report the current machine name instead of the stored machine id.
            if (Record.IsOfflineKey)
            {
                return Environment.MachineName;
            }

            return Record.MachineId;
        }
    }

    /// <summary>
    /// Constructs an ActivatedLicense instance.
    /// </summary>
    /// <param name="key">The license key.</param>
    /// <param name="isTrial">The enforced flag.</param>
    /// <param name="time">The time.</param>
    public ActivatedLicense(string key, bool isTrial, DateTime time)
    {
        Key = key;
        this.IsTrial = isTrial;
        this.ExpiryDate = time;
    }

    /// <summary>
    /// Gets the license key.
    /// </summary>
    public string Key
    {
        get { return this._key; }
        private set { this._key = value; }
    }

    /// <summary>
    /// Gets the enforced flag.
    /// </summary>
    public bool IsTrial
    {
        get { return this._isTrial; }
        private set { this._isTrial = value; }
    }

    /// <summary>
    /// Gets a value indicating whether the status is <see cref="Phase.Running" />.
    /// </summary>
    public bool IsExpired
    {
        get { return this.Status == Phase.Running; }
    }

    /// <summary>
    /// Gets the time.
    /// </summary>
    public DateTime ExpiryDate
    {
        get { return this._expiryDate; }
        private set { this._expiryDate = value; }
    }

    /// <summary>
    /// Gets the verified license record of this product.
    /// </summary>
    private LicenseRecord Record
    {
        get
        {
            // The key is parsed and verified on every access; no record is cached.
            LicenseRecord record = ParseKey(Key);
            if (record == null)
            {
                return null;
            }
            // A validly signed record for a different product is rejected.
            if (record.RecordId != this.Product.ProductId)
            {
                return null;
            }
            return record;
        }
    }

    /// <summary>
    /// Gets the product.
    /// </summary>
    public T Product
    {
        get
        {
            // A new product instance is created on every access.
            return new T();
        }
    }

    /// <summary>
    /// Parses and verifies the license key.
    /// </summary>
    /// <param name="key">The signed license key.</param>
    /// <returns>The license record, or null.</returns>
    private static LicenseRecord ParseKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        // The key must be exactly one data part and one signature separated by a single ';'.
        string[] parts = key.Split(';');
        if (parts.Length != 2)
        {
            return null;
        }
        // The signature is checked before any field is decoded, so unsigned data is never parsed.
        if (!SignatureVerifier.VerifySignature(parts[0], parts[1]))
        {
            return null;
        }
        try
        {
            return ParseRecord(parts[0]);
        }
        catch
        {
            // Any malformed field, such as a bad GUID, bool, integer or Base64, yields null
            // instead of an exception.
            return null;
        }
    }

    /// <summary>
    /// Parses the license record.
    /// </summary>
    /// <param name="data">The record data.</param>
    /// <returns>The license record, or null.</returns>
    private static LicenseRecord ParseRecord(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return null;
        }
        string[] fields = data.Split(',');
        // A record has exactly 11 comma-separated fields, each Base64url-encoded UTF-8, read by
        // position.
        if (fields.Length != 11)
        {
            return null;
        }
        return new LicenseRecord
        {
            RecordId = Guid.Parse(DecodeField(fields[0])),
            KeyCode = DecodeField(fields[1]),
            MachineId = DecodeField(fields[2]),
            IsOfflineKey = bool.Parse(DecodeField(fields[3])),
            ExpiryDay = int.Parse(DecodeField(fields[4]), CultureInfo.InvariantCulture),
            Blocked = bool.Parse(DecodeField(fields[5])),
            DurationDays = int.Parse(DecodeField(fields[6]), CultureInfo.InvariantCulture),
            OfflineDays = int.Parse(DecodeField(fields[7]), CultureInfo.InvariantCulture),
            Licensee = DecodeField(fields[8]),
            Email = DecodeField(fields[9]),
            Signature = DecodeField(fields[10])
        };
    }

    private static string DecodeField(string field)
    {
        // An empty field decodes to an empty string. For the GUID, bool and int fields, this makes
        // parsing throw, and ParseKey then returns null.
        if (string.IsNullOrEmpty(field))
        {
            return string.Empty;
        }
        return System.Text.Encoding.UTF8.GetString(SignatureVerifier.DecodeBase64Url(field));
    }

    /// <summary>
    /// Gets the license day count.
    /// </summary>
    public int DaysRemaining()
    {
        var info = Record;
        if (info == null)
        {
            // -1 means no valid record and counts as expired in GetStatus.
            return -1;
        }

        // Trials count OfflineDays from the visit time; other licences count DurationDays from the
        // lower boundary date.
        int dayDifference = GetDayDifference(this.IsTrial ? this.GetVisitTime(info) : this.GetTime_LowerBoundary(info), this.IsTrial ? info.OfflineDays : info.DurationDays);
        return dayDifference;
    }

    /// <summary>
    /// Visit the low boundary of time.
    /// </summary>
    /// <param name="mlt">Info to be verified.</param>
    /// <returns>The low boundary of time.</returns>
    private DateTime GetVisitTime(LicenseRecord mlt)
    {
        DateTime targetTime = this.ExpiryDate;
        DateTime boundary = DateTime.MaxValue;
        // Offline keys and a zero duration leave the boundary at MaxValue, so ExpiryDate is used.
        if (!mlt.IsOfflineKey)
        {
            if (mlt.DurationDays > 0)
            {
                boundary = GetDuration(mlt.DurationDays);
            }
            else if (mlt.DurationDays < 0)
            {
                // A negative duration is relative to ExpiryDay. For example, ExpiryDay 100 and
                // DurationDays -30 give 2000-04-10 plus 30 days, which is 2000-05-10.
                boundary = GetDuration(mlt.ExpiryDay) + TimeSpan.FromDays(-mlt.DurationDays);
            }
        }

        // Returns the earlier of the boundary and ExpiryDate.
        if (!(boundary > targetTime))
        {
            return boundary;
        }
        return targetTime;
    }

    /// <summary>
    /// Visit the time.
    /// </summary>
    /// <param name="mlt">Info to be verified.</param>
    /// <returns>The low boundary of time.</returns>
    private DateTime GetTime_LowerBoundary(LicenseRecord mlt)
    {
        DateTime lowerBoundary = GetDuration(mlt.ExpiryDay);
        // Offline keys use their own ExpiryDate only when it is later than the day-count date and
        // falls before 2050.
        if (mlt.IsOfflineKey && this.ExpiryDate > lowerBoundary && this.ExpiryDate.Year < 2050)
        {
            return this.ExpiryDate;
        }

        return lowerBoundary;
    }

    /// <summary>
    /// Gets the status and the status message of the license.
    /// </summary>
    /// <param name="status">The status.</param>
    /// <param name="exportString">The status message.</param>
    public void GetStatus(out Phase status, out string exportString)
    {
        ProductInfo product = new T();
        if (string.IsNullOrEmpty(Key))
        {
            status = Phase.None;
            exportString = StringResolver.LookupString(55250);
            return;
        }

        // From here on, any failed check returns Started with its message.
        status = Phase.Started;
        exportString = StringResolver.LookupString(55183);
        var keys = Record;
        if (keys == null || keys.RecordId != product.ProductId)
        {
            return;
        }
        if (!this.IsTrial && !keys.IsOfflineKey)
        {
            // Machine ids with this prefix are bound to a 0–15 hash of the machine name instead of
            // the name itself; a suffix can also require a known host.
            if (keys.MachineId.StartsWith(StringResolver.LookupString(55205)))
            {
                if (!keys.MachineId.StartsWith(string.Format(StringResolver.LookupString(55117), SimpleHash())))
                {
                    return;
                }
                if (keys.MachineId.EndsWith(StringResolver.LookupString(55147)) && !IsKnownHost())
                {
                    return;
                }
            }
            else if (keys.MachineId != Environment.MachineName)
            {
                return;
            }
        }
        var remainingTime = this.DaysRemaining();
        bool expired = remainingTime < 0;
        // Int32.MaxValue means no time limit, so no expiration text is added.
        string expirationMessage = remainingTime == Int32.MaxValue ? "" : string.Format(CultureInfo.InvariantCulture, StringResolver.LookupString(55154), remainingTime);
        if (keys.Blocked)
        {
            // Blocked licences report Failed or Stopping; unblocked ones report Paused or Running.
            status = expired ? Phase.Failed : Phase.Stopping;
            exportString = expired ? StringResolver.LookupString(55079) : StringResolver.LookupString(55043) + expirationMessage;
            return;
        }

        status = expired ? Phase.Paused : Phase.Running;
        exportString = expired ? StringResolver.LookupString(55021) : StringResolver.LookupString(54984) + expirationMessage;
    }

    private static int GetDayDifference(DateTime targetTime, int timeLimit)
    {
        int dayDifference;
        // A limit of zero means unlimited.
        if (timeLimit == 0)
        {
            dayDifference = int.MaxValue;
        }
        else if (targetTime > DateTime.Today.AddDays(1.0))
        {
            dayDifference = -1;
        }
        else
        {
            // A positive limit is an absolute day number from 2000-01-01; for example, 7300 is
            // 2019-12-27. A negative limit counts that many days from the start time.
            dayDifference = (timeLimit > 0) ? (GetDuration(timeLimit) - DateTime.Today).Days : (targetTime + TimeSpan.FromDays((double)(-timeLimit)) - DateTime.Today).Days;
        }
        return dayDifference;
    }

    private static DateTime GetDuration(int dayLimit)
    {
        // Day 0 is 2000-01-01, so 366 gives 2001-01-01.
        return new DateTime(2000, 1, 1) + TimeSpan.FromDays((double)dayLimit);
    }

    private static int SimpleHash()
    {
        string machineName = Environment.MachineName;
        short ret = 0;
        for (int i = 0; i < machineName.Length; i++)
        {
            var replacement = (short)machineName[i];
            // Bits shifted beyond 16 are lost when the value is cast to short.
            ret ^= (short)(replacement << i | replacement >> 16 - i);
        }
        // Folds the value to its low four bits, so the result is always between 0 and 15.
        ret = (short)(((short)(ret >> 4) ^ ret) & 15);
        return ret;
    }

    /// <summary>
    /// Determines whether the entry assembly is a known host.
    /// </summary>
    /// <returns>Value indicating whether the entry assembly is a known host.</returns>
    private static bool IsKnownHost()
    {
        var assembly = Assembly.GetEntryAssembly();
        // The entry assembly can be null, for example under an unmanaged host; that counts as not
        // known.
        if (assembly != null)
        {
            string fullName = assembly.FullName;
            if (fullName != null && fullName.StartsWith(StringResolver.LookupString(54920), StringComparison.OrdinalIgnoreCase) && fullName.EndsWith(StringResolver.LookupString(54923), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    #endregion

    /// <summary>
    /// Contains the fields of a license record.
    /// </summary>
    private class LicenseRecord
    {
        public Guid RecordId;
        public string KeyCode;
        public string MachineId;
        public bool IsOfflineKey;
        public int ExpiryDay;
        public bool Blocked;
        public int DurationDays;
        public int OfflineDays;
        public string Licensee;
        public string Email;
        public string Signature;
    }
}

/// <summary>
/// Contains diagnosis utilities.
/// </summary>
internal static class DiagnosticsReport
{
    /// <summary>
    /// Gets diagnosis work home folder.
    /// </summary>
    public static string BaseDirectory;

    /// <summary>
    /// Caches the first check; later changes to the folder or to BaseDirectory are not seen.
    /// </summary>
    private static bool? _initialized;

    /// <summary>
    /// Indicates whether diagnosis work directory is initialized
    /// </summary>
    /// <returns>true or false</returns>
    public static bool DiagnosticsFolderExists()
    {
        if (!_initialized.HasValue)
        {
            // BaseDirectory must be set first, because Path.Combine throws on null.
            string diagnosisHomeFolder = Path.Combine(BaseDirectory, StringResolver.LookupString(53739), StringResolver.LookupString(53744));
            _initialized = Directory.Exists(diagnosisHomeFolder);
        }
        return _initialized.Value;
    }

    /// <summary>
    /// Export diagnosis file.
    /// </summary>
    /// <param name="product">The <see cref="ProductInfo" />.</param>
    public static void WriteReport(ProductInfo product)
    {
        // The target folder must already exist. The file name is formatted from the current local
        // time.
        using (var writer = File.CreateText(Path.Combine(BaseDirectory, StringResolver.LookupString(53759), StringResolver.LookupString(53638), string.Format(StringResolver.LookupString(53647), DateTime.Now))))
        {
            writer.WriteLine(string.Format(StringResolver.LookupString(53665), product.ProductName, product.ProductVersion, product.ProductId));
            writer.WriteLine(string.Format(StringResolver.LookupString(53691), GetAssemblyName(Assembly.GetEntryAssembly())));
            // The calling assembly depends on which method calls WriteReport.
            writer.WriteLine(string.Format(StringResolver.LookupString(53585), GetAssemblyName(Assembly.GetCallingAssembly())));
            writer.WriteLine(string.Format(StringResolver.LookupString(53615), GetAssemblyName(Assembly.GetExecutingAssembly())));
            writer.WriteLine(new string('-', 80));
            // Every assembly loaded in the domain is listed, including dynamic ones.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                ExportAssemblyInfos(writer, assembly);
            }
        }
    }

    /// <summary>
    /// Exports information of the specified assembly.
    /// </summary>
    /// <param name="writer">Stream writer.</param>
    /// <param name="assembly">Assembly to export.</param>
    private static void ExportAssemblyInfos(StreamWriter writer, Assembly assembly)
    {
        try
        {
            writer.WriteLine(StringResolver.LookupString(53511) + assembly.GetName());
            if (assembly.IsDynamic)
            {
                writer.WriteLine(StringResolver.LookupString(53506));
            }
            else
            {
                writer.WriteLine(StringResolver.LookupString(53520));
                foreach (Module module in assembly.Modules)
                {
                    writer.WriteLine(string.Format(StringResolver.LookupString(53540), module.Name, module.ScopeName));
                }
                writer.WriteLine(StringResolver.LookupString(53547));
                foreach (string resourceName in assembly.GetManifestResourceNames())
                {
                    if (resourceName.EndsWith(StringResolver.LookupString(53561), StringComparison.OrdinalIgnoreCase) || resourceName.EndsWith(StringResolver.LookupString(53441), StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine(string.Format(StringResolver.LookupString(53461), resourceName, ExportEmbedResource(assembly, resourceName)));
                    }
                }
            }
        }
        catch (Exception e)
        {
            writer.WriteLine(StringResolver.LookupString(53476) + e.GetType());
            writer.WriteLine(e.Message);
            writer.WriteLine(e.StackTrace);
        }
    }

    /// <summary>
    /// Gets the specified assembly name.
    /// </summary>
    /// <param name="assembly">Assembly.</param>
    /// <returns>Name of the specified assembly.</returns>
    private static string GetAssemblyName(Assembly assembly)
    {
        if (assembly == null)
        {
            return StringResolver.LookupString(53481);
        }

        return assembly.GetName().ToString();
    }

    /// <summary>
    /// Exports embedded resource as Base64 string.
    /// </summary>
    /// <param name="assembly">Assembly which contains specified embedded resource.</param>
    /// <param name="resourceName">Name of the embedded resource.</param>
    /// <returns>Embedded resource as Base64 string.</returns>
    private static string ExportEmbedResource(Assembly assembly, string resourceName)
    {
        Stream stream = assembly.GetManifestResourceStream(resourceName);
        using (var binaryReader = new BinaryReader(stream))
        {
            // The whole resource is read into memory, and its length must fit in an int.
            return Convert.ToBase64String(binaryReader.ReadBytes((int)stream.Length));
        }
    }
}
