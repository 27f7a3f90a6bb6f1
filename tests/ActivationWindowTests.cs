using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using C1LicenseActivation;
using C1LicenseActivation.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ActivationWindowTests : IDisposable
{
    private const string Serial = "T1234-56-789012-3456";
    private readonly Form1 _form = new Form1();
    private RegisteredProduct _product;
    private HttpListener _server;

    public ActivationWindowTests()
    {
        _form.Show();
    }

    public void Dispose()
    {
        _form.Dispose();
        if (_product != null)
            _product.Dispose();
        if (_server != null)
            _server.Stop();
        // The form sets the process's exit code on each failure; setting it back to 0 keeps one
        // test's code from carrying into the next or becoming the test process's exit code.
        Environment.ExitCode = 0;
    }

    private T Find<T>(string name) where T : Control
    {
        // Searches nested controls too; a name with no match throws IndexOutOfRangeException at
        // the [0].
        return (T)_form.Controls.Find(name, true)[0];
    }

    private string Press(string button)
    {
        Find<Button>(button).PerformClick();
        return Find<Label>("statusLabel").Text;
    }

    private void Fill(string name, string company, string serial)
    {
        Find<TextBox>("nameBox").Text = name;
        Find<TextBox>("companyBox").Text = company;
        _form.Key = serial;
    }

    private static string UnusedAddress()
    {
        // Port 0 lets the system pick a free loopback port; stopping the probe leaves that port
        // with no listener, so a request to it cannot connect.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return "http://127.0.0.1:" + port + "/";
    }

    // Starts the licence-server stand-in and answers its address.
    private string StartServer()
    {
        string address = UnusedAddress();
        _server = LicenceServer.Listen(new Uri(address).Port);
        // GetContext blocks, so the refusals run on a background thread while the test thread
        // clicks; stopping the listener in Dispose makes GetContext throw, and Refuse returns.
        new Thread(() => LicenceServer.Refuse(_server)) { IsBackground = true }.Start();
        return address;
    }

    [Fact]
    public void KeyChooserOpensUnderTheSerialBoxAndCancels()
    {
        _form.Key = Serial;
        Assert.Equal(Serial, Find<TextBox>("serialBox").Text);

        TextBox serialBox = Find<TextBox>("serialBox");
        using (var chooser = new QueryKeys(serialBox))
        {
            // The chooser's expected location is the serial box's bottom-left corner on screen.
            var below = serialBox.PointToScreen(System.Drawing.Point.Empty);
            below.Offset(0, serialBox.Height);
            Assert.Equal(below, chooser.Location);

            chooser.Show();
            var list = (ListBox)chooser.Controls[0];
            // OnKeyDown is protected, so reflection calls it to send Escape to the chooser's list.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(list, new object[] { new KeyEventArgs(Keys.Escape) });
            Assert.Equal(DialogResult.Cancel, chooser.DialogResult);
        }
        Assert.Equal(Serial, _form.Key);
    }

    [Fact]
    public void MissingOrUnknownFieldsAreReportedBeforeAnyRequest()
    {
        // The checks come in this order: an empty name, then a blank serial (for deactivation
        // too), then a serial that no registered product holds.
        Fill("", "Company", Serial);
        Assert.Equal(Resources.NameAndCompanyRequired, Press("activateButton"));
        Assert.Equal((int)ApplicationExitCode.BadOrMissingParameters, Environment.ExitCode);

        Fill("Name", "Company", " ");
        Assert.Equal(Resources.SerialNumberRequired, Press("deactivateButton"));
        Assert.Equal((int)ApplicationExitCode.BadOrMissingParameters, Environment.ExitCode);

        Fill("Name", "Company", Serial);
        Assert.Equal(Resources.SerialNumberNotInstalled, Press("activateButton"));
        Assert.Equal((int)ApplicationExitCode.InvalidSerialNumber, Environment.ExitCode);
    }

    [Fact]
    public void TheServerRefusesActivationAndDeactivation()
    {
        // Registering the serial as product T1 gets the form past the local checks to the server.
        _product = new RegisteredProduct("T1", Serial);
        Settings.Default["PrimaryUrl"] = StartServer();
        Fill("Name", "Company", Serial);

        Assert.Equal(Resources.ActivationDenied, Press("activateButton"));
        Assert.Equal((int)ApplicationExitCode.ActivationDenied, Environment.ExitCode);

        Assert.Equal(Resources.FailedToDeactivate, Press("deactivateButton"));
        Assert.Equal((int)ApplicationExitCode.FailedToDeactivate, Environment.ExitCode);
    }

    [Fact]
    public void AnUnreachableServerFallsBackToTheBackupAddress()
    {
        _product = new RegisteredProduct("T1", Serial);
        Fill("Name", "Company", Serial);
        Settings.Default["PrimaryUrl"] = UnusedAddress();
        Settings.Default["BackupUrl"] = UnusedAddress();
        Assert.Equal(Resources.WininetError, Press("activateButton"));
        Assert.Equal((int)ApplicationExitCode.WininetError, Environment.ExitCode);

        // The primary address still has no listener, so a 403 answer here can only come from the
        // backup address.
        Settings.Default["BackupUrl"] = StartServer();
        Assert.Equal(Resources.ActivationDenied, Press("activateButton"));
    }
}
