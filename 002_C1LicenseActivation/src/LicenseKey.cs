using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// A product's key, and the activation stored for it in the subkey "Activation" of the product's
/// registered subkey.
/// </summary>
internal sealed class LicenseKey
{
    private const string ActivationKeyName = "Activation";

    // The fields that an activation stores, by name.
    private static readonly string[] StoredFields = { "Code", "Year_KS", "Month_KS", "Sum_PP", "Password", "Platform", "Login", "Machine" };

    public string KeyValue { get; set; }
    public string Code { get; set; }
    public int Year_KS { get; set; }
    public int Month_KS { get; set; }
    public int Sum_PP { get; set; }
    public string Password { get; set; }
    public string Platform { get; set; }
    public string Login { get; set; }
    public string Machine { get; set; }
    public Guid ProductId { get; set; }

    /// <summary>
    /// Gets a value indicating whether an activation is stored for this key's product.
    /// </summary>
    public bool HasOriginalKey
    {
        get { return Find(this.ProductId) != null; }
    }

    /// <summary>
    /// Gets this key's fields as one JSON object.
    /// </summary>
    public string Json
    {
        get
        {
            var fields = new Dictionary<string, object>();
            foreach (string name in StoredFields)
            {
                fields.Add(name, typeof(LicenseKey).GetProperty(name).GetValue(this, null));
            }
            fields.Add("ProductId", this.ProductId.ToString());
            return new JavaScriptSerializer().Serialize(fields);
        }
    }

    /// <summary>
    /// Reads the key text of the registered product; throws where it cannot be read.
    /// </summary>
    public static LicenseKey FromProductId(Guid productId)
    {
        using (RegistryKey key = Product.OpenKey(productId, false))
        {
            string keyValue = key == null ? null : key.GetValue("Key") as string;
            if (keyValue == null)
            {
                throw new KeyNotFoundException(productId.ToString());
            }
            return new LicenseKey { ProductId = productId, KeyValue = keyValue };
        }
    }

    /// <summary>
    /// Answers the activation stored for the product, or null.
    /// </summary>
    public static LicenseKey Find(Guid productId)
    {
        using (RegistryKey key = Product.OpenKey(productId, false))
        using (RegistryKey activation = key == null ? null : key.OpenSubKey(ActivationKeyName))
        {
            if (activation == null)
            {
                return null;
            }
            var licenseKey = new LicenseKey { ProductId = productId };
            foreach (string name in StoredFields)
            {
                typeof(LicenseKey).GetProperty(name).SetValue(licenseKey, activation.GetValue(name), null);
            }
            return licenseKey;
        }
    }

    /// <summary>
    /// Stores this key's fields as its product's activation; flush writes them out at once.
    /// </summary>
    public void Activate(bool flush)
    {
        using (RegistryKey key = Product.OpenKey(this.ProductId, true))
        using (RegistryKey activation = key.CreateSubKey(ActivationKeyName))
        {
            foreach (string name in StoredFields)
            {
                activation.SetValue(name, typeof(LicenseKey).GetProperty(name).GetValue(this, null));
            }
            if (flush)
            {
                activation.Flush();
            }
        }
    }

    /// <summary>
    /// Deletes the activation stored for this key's product; flush writes that out at once.
    /// </summary>
    public void RemoveActivation(bool flush)
    {
        using (RegistryKey key = Product.OpenKey(this.ProductId, true))
        {
            key.DeleteSubKeyTree(ActivationKeyName, false);
            if (flush)
            {
                key.Flush();
            }
        }
    }
}
