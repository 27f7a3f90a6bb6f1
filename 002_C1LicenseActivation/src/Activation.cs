/*
 * Reads the license caches of the DefaultProduct subclasses in this assembly by reflection,
 * filters them by status and product code, and turns them into LicenseKey activations. LoadKeyset
 * fills _licenses; LoadKeysets derives _productCodes from it (and unlock-code strings when
 * updating); BuildActivationList derives _licenseKeys from it. Each static entry point works on a
 * new instance, so instance state is not kept between those calls. RunCheck first removes
 * installed activations that no current license backs, then applies the keys that IsNewerKey
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Contains code required to automatically activate the installed licenses.
/// </summary>
internal sealed class Activation
{
    #region ** fields

    /// <summary>
    /// Built lazily by BuildActivationList; ApplyActivations reuses it if it is already set, so
    /// both see the same list.
    /// </summary>
    private List<LicenseKey> _licenseKeys;
    /// <summary>
    /// Filtered license snapshot from LoadKeyset; null means it must be reloaded, which LoadKeysets
    /// uses to force a fresh read.
    /// </summary>
    private ILicenseInfo<DefaultProduct>[] _licenses;
    /// <summary>
    /// First six characters of the Edition of each license dated February 2020 or later;
    /// LoadInstalledKeys and IsRegistered check against it.
    /// </summary>
    private List<string> _productCodes;
    /// <summary>
    /// Passed unchanged to every Activate and RemoveActivation call; nothing in this class changes
    /// it.
    /// </summary>
    private bool _loadTrigger = true;

    #endregion

    #region ** public members

    /// <summary>
    /// Runs activation.
    /// </summary>
    internal static void RunCheck()
    {
        // Order matters: outdated activations are removed before the new keys are built and
        // applied.
        var activation = new Activation();
        activation.LoadInstalledKeys();
        activation.ApplyActivations();
    }

    /// <summary>
    /// Determines if the specified product code is registered.
    /// </summary>
    /// <param name="keyHolder">Code of product.</param>
    /// <returns>Value indicating whether the product code is registered.</returns>
    internal static bool IsRegistered(string keyHolder)
    {
        // LoadInstalledKeys has the side effect of removing outdated activations, even though this
        // method only answers a question.
        var activation = new Activation();
        activation.LoadInstalledKeys();
        // A null or empty code is never registered; otherwise the code must match an Edition
        // prefix exactly, with case-sensitive comparison.
        return !string.IsNullOrEmpty(keyHolder) && activation._productCodes.Contains(keyHolder);
    }

    /// <summary>
    /// Finds the product codes of the specified products.
    /// </summary>
    /// <param name="productIdentifiers">Product identifiers.</param>
    /// <returns>Product codes.</returns>
    internal static string FindProductCodes(string productIdentifiers)
    {
        string keysToRemain = string.Empty;
        if (!string.IsNullOrEmpty(productIdentifiers))
        {
            var activation = new Activation();
            activation.LoadKeyset();
            // If any loaded license's ProductId text appears anywhere in the input, ignoring case,
            // the method returns empty and no URLs are collected.
            if (activation._licenses != null && activation._licenses.Length > 0 && activation._licenses
                .FirstOrDefault(ks => productIdentifiers.IndexOf(ks.Product.ProductId.ToString(), StringComparison.OrdinalIgnoreCase) > -1) != null)
            {
                return keysToRemain;
            }
        }

        if (!string.IsNullOrEmpty(productIdentifiers))
        {
            // Every DefaultProduct subclass here must have a public parameterless constructor;
            // otherwise GetConstructor returns null and the Invoke call throws.
            var productTypes = new List<Type>(Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(DefaultProduct))));

            foreach (var productType in productTypes)
            {
                var p = productType.GetConstructor(Type.EmptyTypes).Invoke(null) as DefaultProduct;
                if (productIdentifiers.IndexOf(p.ProductId.ToString(), StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // Each match adds a separator followed by the URL, so the string starts with a
                    // separator; the next step removes it.
                    keysToRemain += StringResolver.LookupString(53451) + p.ProductUrl;
                }
            }
            // Splitting on every character of the separator, dropping empty pieces and applying
            // Distinct removes the leading separator and duplicate URLs. For example, two matches
            // with the same URL collapse to one entry.
            keysToRemain = string.Join(StringResolver.LookupString(53451), keysToRemain.Split(StringResolver.LookupString(53451).ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray());
        }
        return keysToRemain;
    }

    /// <summary>
    /// Gets the unlocking codes of the licenses that need an upgrade.
    /// </summary>
    /// <returns>Array of unlocking codes.</returns>
    internal string[] GetKeyNames()
    {
        return this.LoadKeysets(true);
    }

    /// <summary>
    /// Applies the license keys.
    /// </summary>
    internal bool ApplyActivations()
    {
        bool ret = true;
        if (_licenseKeys == null)
        {
            this.BuildActivationList();
        }
        // Only keys that IsNewerKey accepts are activated; any other key is left as it is.
        foreach (var licenseKey in _licenseKeys)
        {
            if (this.IsNewerKey(licenseKey))
            {
                if (licenseKey.HasOriginalKey)
                {
                    // The existing activation for the product is removed before the newer key is
                    // activated.
                    LicenseKey.Find(licenseKey.ProductId).RemoveActivation(_loadTrigger);
                }
                licenseKey.Activate(_loadTrigger);
            }
        }
        return ret;
    }

    /// <summary>
    /// Loads the installed keys and removes the activation of outdated ones.
    /// </summary>
    internal void LoadInstalledKeys()
    {
        this.LoadKeysets(false);
        // Each installed key string must be at least 17 characters long, or the Substring calls
        // below throw.
        string[] prodInfo = C1LicenseActivation.QueryKeys.GetInstalledKeys(false);
        if (prodInfo.Length > 0)
        {
            foreach (var item in prodInfo)
            {
                // A key whose marker matches but whose six-character code is not among the current
                // Edition prefixes is treated as outdated and has its activation removed.
                if (item.Substring(5, 2) == StringResolver.LookupString(53736) && !_productCodes.Contains(item.Substring(11, 6)))
                {
                    var product = Product.FindByCode(item.Substring(0, 2), false);
                    if (product != null)
                    {
                        var pk = LicenseKey.Find(product.Id);
                        if (pk != null)
                        {
                            pk.RemoveActivation(_loadTrigger);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Produces the JSON document including the license keys to be applied.
    /// </summary>
    /// <returns>Document string.</returns>
    internal string BuildActivationList()
    {
        string json = string.Empty;
        if (_licenseKeys == null)
        {
            var productPasswordSet = new Dictionary<string, string>();
            this.LoadKeyset(false);
            // Each product code needs at least seven characters: characters 1 to 4 hold the year
            // and character 6 holds a single-digit month.
            foreach (var ks in this._licenses)
            {
                int year = 0;
                int month = 0;
                string productCode = ks.ProductCode;
                if (int.TryParse(productCode.Substring(1, 4), out year) && int.TryParse(productCode.Substring(6, 1), out month))
                {
                    bool isPerDevkey = ks.Product.ProductName.IndexOf(StringResolver.LookupString(53756), StringComparison.OrdinalIgnoreCase) > -1;
                    string separator = StringResolver.LookupString(53636);
                    // The suffix holds the two-digit year, the month, the first 6 and 8 characters
                    // of the Edition, and a per-device flag. For example, year 2021 and month 3
                    // give a suffix that starts 21, then the separator, then 3.
                    string projectTypePasswordSuffix = year % 100 + separator + month + separator + ks.Edition.Substring(0, 6) + separator + ks.Edition.Substring(0, 8) + separator + (isPerDevkey ? StringResolver.LookupString(53668) : StringResolver.LookupString(53634));
                    // ProductUrl may list several comma-separated project types; each one gets its
                    // own password.
                    var projectTypes = ks.Product.ProductUrl.Split(',');
                    foreach (string projectType in projectTypes)
                    {
                        var password = projectType + separator + projectTypePasswordSuffix;
                        if (!productPasswordSet.ContainsKey(projectType))
                        {
                            productPasswordSet.Add(projectType, password);
                        }
                        else if (string.Compare(productPasswordSet[projectType], password) < 0)
                        {
                            productPasswordSet[projectType] = password;
                        }
                    }
                }
            }

            this._licenseKeys = new List<LicenseKey>();
            foreach (var productPassword in productPasswordSet.Values)
            {
                // The fields are read back by position: code, year, month, six-character Edition
                // prefix, eight-character prefix, then the flag, which becomes the Password.
                var parameters = productPassword.Split(',');
                var k = Product.FindByCode(parameters[0], false);
                // Project types that no Product code resolves to are skipped.
                if (k != null)
                {
                    var licenseKey = new LicenseKey
                    {
                        Code = parameters[0],
                        Year_KS = int.Parse(parameters[1]),
                        Month_KS = int.Parse(parameters[2]),
                        Sum_PP = int.Parse(parameters[3]),
                        Password = parameters[5],
                        Platform = StringResolver.LookupString(53688),
                        Login = Environment.UserName,
                        Machine = parameters[4],
                        ProductId = k.Id
                    };
                    this._licenseKeys.Add(licenseKey);
                }
            }
        }
        if (this._licenseKeys != null && this._licenseKeys.Count > 0)
        {
            foreach (var pk in this._licenseKeys)
            {
                if (this.IsNewerKey(pk))
                {
                    // The separator goes only between entries, so one key gives that key's Json
                    // alone and no keys give an empty string.
                    if (json.Length > 0) { json += StringResolver.LookupString(53591); }
                    json += pk.Json;
                }
            }
        }

        return json;
    }

    #endregion

    #region ** private members

    /// <summary>
    /// Gets the specified static member of the license cache of every product type.
    /// </summary>
    /// <param name="propName">Name of the member.</param>
    /// <returns>The members found.</returns>
    private MemberInfo[] GetProps(string propName)
    {
        var all = new List<Type>(Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(DefaultProduct))));

        var gType = typeof(LicenseCache<>);
        var ret = new MemberInfo[all.Count];
        for (int i = 0; i < all.Count; i++)
        {
            // Every product type must meet the generic constraints of LicenseCache, and its closed
            // type must expose the public static member; otherwise props[0] throws.
            var igType = gType.MakeGenericType(all[i]);
            var props = igType.GetMember(propName, BindingFlags.Static | BindingFlags.Public);
            ret[i] = props[0];
        }
        return ret;
    }

    /// <summary>
    /// Loads licenses.
    /// </summary>
    /// <param name="reloadKeySets">Value indicating whether to reload license information.</param>
    private void LoadKeyset(bool reloadKeySets = false)
    {
        if (_licenses == null || reloadKeySets)
        {
            var kss = new List<ILicenseInfo<DefaultProduct>>();
            // The member found for each type must be a property, because of the cast below.
            var props = this.GetProps(StringResolver.LookupString(55102));
            foreach (var pr in props)
            {
                var pi = (PropertyInfo)pr;
                var ks = pi.GetValue(null) as ILicenseInfo<DefaultProduct>;
                string productCode = ks.ProductCode;
                // When reloading, licenses in any state other than None or Started are also kept
                // if their code has either marker. The continue keeps them from being added twice.
                if (reloadKeySets && ks.Status != Phase.None && ks.Status != Phase.Started)
                {
                    if (productCode.StartsWith(StringResolver.LookupString(55011)) || productCode.IndexOf(StringResolver.LookupString(54918), StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        kss.Add(ks);
                        continue;
                    }
                }

                // Normal loading keeps only Running licenses whose code starts with the marker.
                if (ks.Status == Phase.Running && !string.IsNullOrEmpty(productCode) && productCode.StartsWith(StringResolver.LookupString(55011)))
                {
                    kss.Add(ks);
                }
            }

            this._licenses = kss.ToArray();
        }
    }

    /// <summary>
    /// Loads licenses and registers unlocking codes.
    /// </summary>
    /// <param name="update">Value indicating whether to upgrade the licenses.</param>
    /// <returns>Array of unlocking codes, or null when not upgrading.</returns>
    private string[] LoadKeysets(bool update = false)
    {
        var ret = new List<string>();
        // Without update, the codes are computed once per instance and later calls reuse them.
        if (_productCodes == null || update)
        {
            _productCodes = new List<string>();
            if (update)
            {
                // Clearing _licenses makes LoadKeyset read the wider reload set instead of a
                // cached snapshot.
                _licenses = null;
            }

            this.LoadKeyset(update);
            foreach (var ks in this._licenses)
            {
                int year = 0;
                int month = 0;
                string productCode = ks.ProductCode;
                // Because & binds tighter than ||, a blocked license in update mode skips date
                // parsing and keeps year 0.
                if (ks.IsBlocked & update || int.TryParse(productCode.Substring(1, 4), out year) && int.TryParse(productCode.Substring(6, 1), out month))
                {
                    // The cutoff is February 2020: 2020 with month 1 is excluded, 2020 with month
                    // 2 is included.
                    if (ks.IsBlocked & update || year > 2020 || year == 2020 && month >= 2)
                    {
                        _productCodes.Add(ks.Edition.Substring(0, 6));
                        if (update)
                        {
                            string renewal;
                            if (!ks.IsBlocked)
                            {
                                // The renewal is one year later with the same month. For example,
                                // 2021 and 3 give 2022, the separator, then 3.
                                renewal = (year + 1) + StringResolver.LookupString(54924) + month;
                            }
                            else
                            {
                                // For a blocked license, the renewal is the ticks of today plus
                                // the remaining days.
                                renewal = DateTime.Today.AddDays(ks.DaysRemaining()).Ticks.ToString();
                            }

                            string separator = StringResolver.LookupString(54926);
                            var unlockCode = ks.Edition + separator + ks.StatusMessage + separator + ks.Product.ProductName + separator + ks.Product.ProductId + separator + ks.Product.ProductUrl + separator + ks.ProductCode + separator + renewal;
                            ret.Add(unlockCode);
                        }
                    }
                }
            }

            if (update)
            {
                // Clearing it again makes a later LoadKeyset(false) reload with the normal filter
                // instead of reusing the wider update set.
                this._licenses = null;
            }
        }

        if (!update)
        {
            // Only update mode returns unlock codes; otherwise the method just fills
            // _productCodes.
            return null;
        }
        return ret.ToArray();
    }

    /// <summary>
    /// Determines if the license key is applicable.
    /// </summary>
    /// <param name="pk">License key info.</param>
    /// <returns>Value indicating whether the license key is applicable.</returns>
    private bool IsNewerKey(LicenseKey pk)
    {
        bool apply = false;
        if (pk.HasOriginalKey)
        {
            var originalKey = LicenseKey.Find(pk.ProductId);
            // An existing key on any other platform is never replaced.
            if (originalKey.Platform != StringResolver.LookupString(53734))
            {
                apply = false;
            }
            else
            {
                // Compares year, then month. For example, an original key of 20/5 is replaced by
                // 21/1 or 20/6 but not by 20/5.
                apply = pk.Year_KS > originalKey.Year_KS || pk.Year_KS == originalKey.Year_KS && pk.Month_KS > originalKey.Month_KS;
            }
        }
        else
        {
            // With no original key, the key is always applied.
            apply = true;
        }

        return apply;
    }

    #endregion
}
