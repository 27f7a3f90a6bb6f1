/*
 * Creates a registry subkey named by a new Guid, holding Name, Code and Key values, and deletes
 * that subkey tree on Dispose.
 */
using System;
using Microsoft.Win32;

// A product that a test registers in the registered-products key; Dispose removes it again.
internal sealed class RegisteredProduct : IDisposable
{
    public readonly Guid Id = Guid.NewGuid();

    public RegisteredProduct(string code, string key)
    {
        using (RegistryKey root = Registry.ClassesRoot.OpenSubKey(StringResolver.LookupString(39988), true))
        using (RegistryKey product = root.CreateSubKey(Id.ToString()))
        {
            product.SetValue("Name", "Test product");
            product.SetValue("Code", code);
            product.SetValue("Key", key);
        }
    }

    public void Dispose()
    {
        // Passing false to DeleteSubKeyTree lets Dispose run quietly when the subkey is already
        // gone.
        using (RegistryKey root = Registry.ClassesRoot.OpenSubKey(StringResolver.LookupString(39988), true))
            root.DeleteSubKeyTree(Id.ToString(), false);
    }
}
