/*
 * Runs the program's entry point in the test process and closes its window from the first
 * Application.Idle, which fires once Main's message loop is running.
 */
using System;
using System.Windows.Forms;
using C1LicenseActivation;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void MainOpensTheActivationWindowInThisProcess()
    {
        Form opened = null;
        EventHandler idle = null;
        idle = (s, e) =>
        {
            Application.Idle -= idle;
            opened = Application.OpenForms[Application.OpenForms.Count - 1];
            ((Button)opened.Controls.Find("cancelButton", true)[0]).PerformClick();
        };
        Application.Idle += idle;

        // Main's return value is the exit code that the Cancel button leaves.
        object exitCode = typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

        Assert.IsType<Form1>(opened);
        Assert.Equal((int)ApplicationExitCode.Cancel, exitCode);
    }
}
