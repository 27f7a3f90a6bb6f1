using System;
using System.Collections.Generic;
using Microsoft.Win32;

/// <summary>
/// A product registered on this machine: a subkey of the registered-products key, named by the
/// product's id, that holds the product's name, its code and its key text.
/// </summary>
internal sealed class Product
{
    public Guid Id { get; private set; }

    public string Name { get; private set; }

    /// <summary>
    /// The two characters that the product's keys start with.
    /// </summary>
    public string Code { get; private set; }

    /// <summary>
    /// Gets the registered products, read anew on every access.
    /// </summary>
    public static List<Product> Products
    {
        get
        {
            var products = new List<Product>();
            using (RegistryKey root = Registry.ClassesRoot.OpenSubKey(StringResolver.LookupString(39988)))
            {
                if (root != null)
                {
                    foreach (string subKeyName in root.GetSubKeyNames())
                    {
                        Guid id;
                        if (Guid.TryParse(subKeyName, out id))
                        {
                            using (RegistryKey key = root.OpenSubKey(subKeyName))
                            {
                                products.Add(new Product { Id = id, Name = key.GetValue("Name") as string, Code = key.GetValue("Code") as string });
                            }
                        }
                    }
                }
            }
            return products;
        }
    }

    /// <summary>
    /// Finds the registered product with the code; null where there is none, unless throwIfMissing.
    /// </summary>
    public static Product FindByCode(string code, bool throwIfMissing)
    {
        Product product = Products.Find(p => p.Code == code);
        if (product == null && throwIfMissing)
        {
            throw new KeyNotFoundException(code);
        }
        return product;
    }

    /// <summary>
    /// Opens the subkey of the product with the id, or answers null where it is not registered.
    /// </summary>
    internal static RegistryKey OpenKey(Guid id, bool writable)
    {
        using (RegistryKey root = Registry.ClassesRoot.OpenSubKey(StringResolver.LookupString(39988), writable))
        {
            return root == null ? null : root.OpenSubKey(id.ToString(), writable);
        }
    }
}
