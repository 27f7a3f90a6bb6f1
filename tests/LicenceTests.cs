/*
 * Checks licensing parts of C1LicenseActivation directly: licence status without a signed key,
 * where the diagnostics report goes, product lookup and stored activations in the registry, and
 * automatic activation when no licensed product is found. ReportFolder is one new temporary folder
 * for the class, and RegisteredProduct adds and removes the products around each registry test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using C1LicenseActivation;
using Xunit;

public class LicenceTests
{
    private const string Serial = "T1234-56-789012-3456";
    private static readonly string ReportFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid())).FullName;

    private class TestProduct : DefaultProduct
    {
        public override Guid ProductId
        {
            get { return new Guid("6a1e0c4e-2f5b-4c7d-9a8e-0b1c2d3e4f50"); }
        }
    }

    [Fact]
    public void WithoutASignedKeyNoLicenceRuns()
    {
        DiagnosticsReport.BaseDirectory = ReportFolder;
        // With nothing activated for this id, both cached licences report Phase.None.
        Assert.Equal(Phase.None, LicenseCache<TestProduct>.RunTimeLicense.Status);
        Assert.Equal(Phase.None, LicenseCache<TestProduct>.DesignTimeLicense.Status);

        // A key that is not data;signature is never read, whatever it holds.
        foreach (var key in new[] { "no signature", "data;signature;more" })
        {
            // The expiry a year ahead does not count: the unread key leaves the licence Started,
            // with -1 days and no product code.
            var license = new ActivatedLicense<TestProduct>(key, false, DateTime.Today.AddYears(1));
            Assert.Equal(Phase.Started, license.Status);
            Assert.Equal(-1, license.DaysRemaining());
            Assert.Equal(string.Empty, license.ProductCode);
            Assert.False(license.IsExpired);
        }
    }

    [Fact]
    public void TheReportIsWrittenWhenItsFolderExists()
    {
        DiagnosticsReport.BaseDirectory = ReportFolder;
        Assert.True(DiagnosticsReport.DiagnosticsFolderExists());

        // The report's folder and file names are hidden strings: the test points it at a file of its own.
        string report = Path.Combine(ReportFolder, "report.txt");
        // With BaseDirectory set to a file path, WriteReport writes to that very file.
        DiagnosticsReport.BaseDirectory = report;
        DiagnosticsReport.WriteReport(new TestProduct());
        string text = File.ReadAllText(report);
        // The report holds a rule of 80 dashes and the program assembly's full name.
        Assert.Contains(new string('-', 80), text);
        Assert.Contains(typeof(Form1).Assembly.GetName().ToString(), text);
    }

    [Fact]
    public void ProductsKeysAndStoredActivations()
    {
        using (var product = new RegisteredProduct("T1", Serial))
        {
            Assert.Equal(product.Id, Product.FindByCode("T1", false).Id);
            Assert.Null(Product.FindByCode("T9", false));
            // FromProductId answers the Key value that RegisteredProduct stored.
            Assert.Equal(Serial, LicenseKey.FromProductId(product.Id).KeyValue);

            var key = new LicenseKey { Code = "T1", Year_KS = 21, Month_KS = 3, Sum_PP = 7, Password = "password", Platform = "", Login = "user", Machine = "machine", ProductId = product.Id };
            Assert.False(key.HasOriginalKey);
            // Activate(true) stores the key under its ProductId; after that it counts as having an
            // original key, and Find gives back the same JSON.
            key.Activate(true);
            Assert.True(key.HasOriginalKey);
            Assert.Equal(key.Json, LicenseKey.Find(product.Id).Json);
            // The JSON keeps Year_KS as a number, not a string.
            Assert.Contains("\"Year_KS\":21", key.Json);

            LicenseKey.Find(product.Id).RemoveActivation(true);
            Assert.Null(LicenseKey.Find(product.Id));
        }
        // An id with no registered product makes FromProductId throw, where Find answers null.
        Assert.Throws<KeyNotFoundException>(() => LicenseKey.FromProductId(Guid.NewGuid()));
    }

    [Fact]
    public void AutomaticActivationWithNoLicensedProductKeepsWhatIsStored()
    {
        using (var product = new RegisteredProduct("T1", Serial))
        {
            var stored = new LicenseKey { Code = "T1", Year_KS = 21, Month_KS = 3, Password = "", Platform = "", Login = "", Machine = "", ProductId = product.Id };
            stored.Activate(true);

            // With no licensed product, RunCheck leaves the stored activation in place.
            Activation.RunCheck();
            Assert.NotNull(LicenseKey.Find(product.Id));

            var activation = new Activation();
            Assert.Equal(string.Empty, activation.BuildActivationList());
            Assert.True(activation.ApplyActivations());
            Assert.Empty(activation.GetKeyNames());
            Assert.False(Activation.IsRegistered("T1"));
            Assert.Equal(string.Empty, Activation.FindProductCodes(product.Id.ToString()));

            // The installed keys, with the upgrade codes of the licences (none here), list the key and its product.
            Assert.Contains(QueryKeys.GetInstalledKeys(true), k => k.StartsWith(Serial) && k.EndsWith("Test product"));
        }
    }
}
