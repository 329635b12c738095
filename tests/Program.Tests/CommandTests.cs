/*
 * Runs the compiler's command-line entry through StandIns.Run, which returns the exit code and the
 * captured output, and checks the exit code and message of the licence and token commands. Two
 * tests write shared state: the compiler licence store and the token store in the test's base
 * directory. Both clear it in a finally block, because a stored licence or token left behind would
 * change what --status, --deactivate and later runs report.
 */
using Selrinex.BinCompilator;
using Xunit;

namespace Program.Tests;

public class CommandTests
{
    [Fact]
    public void RequestActivateReportsTheUnreachablePortal()
    {
        // Only the start of the output is checked, so any detail the command appends after the
        // reason does not affect the result.
        var (code, output) = StandIns.Run("--requestActivate");
        Assert.Equal(1, code);
        Assert.StartsWith("Licence pairing failed: The licence server could not be reached.", output);
    }

    [Fact]
    public void ActivateKeepsTheLicenceCheckInForce()
    {
        // The whole output, trailing newline included, is compared, so any extra line printed by
        // the command fails the test.
        Assert.Equal((1, "Licence activation failed: Bin Compilator activation requires Windows." + Environment.NewLine), StandIns.Run("--activate"));
    }

    [Fact]
    public void StatusWithoutALicenceAsksForActivation()
    {
        Assert.Equal((1, "No licence stored for this install. Run: Selrinex.BinCompilator.exe --activate" + Environment.NewLine), StandIns.Run("--status"));
    }

    [Fact]
    public void DeactivateWithoutALicenceHasNothingToRelease()
    {
        Assert.Equal((0, "No licence stored for this install; nothing to release." + Environment.NewLine), StandIns.Run("--deactivate"));
    }

    [Fact]
    public void AStoredLicenceThatCannotBeCheckedIsKept()
    {
        // The credential carries this machine's own hash, so the store treats it as belonging to
        // this install when --status and --deactivate load it.
        CompilerLicenseStore.Save(new CompilerCredential("id", "secret", CompilerLicenseStore.MachineHash()));
        try
        {
            var (code, output) = StandIns.Run("--status");
            Assert.Equal(1, code);
            Assert.StartsWith("Licence status: The licence server could not be reached.", output);
            // A failed release must leave the credential in place; the next assertion loads it
            // again and expects a string showing the id alone.
            Assert.Equal(1, StandIns.Run("--deactivate").Code);
            Assert.Equal("CompilerCredential(id)", CompilerLicenseStore.Load()!.ToString());
        }
        finally { CompilerLicenseStore.Clear(); }
    }

    [Fact]
    public async Task LicenseOpensBinCompilatorsActivationWindow()
    {
        // The command blocks until its window closes, so it runs on a pool thread while the test
        // waits for the window to appear.
        var command = Task.Run(() => StandIns.Run("--license"));
        var window = await StandIns.WindowAsync(form => form.StatusText == "Activate this computer");
        Assert.Equal("VELRILOR Bin Compilator — License", window.Text);
        // Close is marshalled onto the window's own UI thread with Invoke; closing it ends the
        // command with exit code 0 and no output.
        window.Invoke(new Action(window.Close));
        Assert.Equal((0, ""), await command);
    }

    [Fact]
    public void SetTokenSavesAnAuthorizationOnlyForAValidConnection()
    {
        // The store reads the same base directory the command writes to, so it sees what
        // --setToken saved.
        var store = new StoredKeyValueServerTokenStore(AppDomain.CurrentDomain.BaseDirectory);
        try
        {
            Assert.Equal((0, "SELRINEX token saved for https://store.example." + Environment.NewLine),
                StandIns.Run("--setToken", "T0KEN", "--origin", "https://store.example", "--upload-url", "https://store.example/application-software/compiler/releases/my-app"));
            Assert.Equal(new SelrinexSavedAuthorization(new SelrinexConnection("https://store.example", "https://store.example/application-software/compiler/releases/my-app"), "T0KEN"), store.Load());
            // Both of the next calls are refused: one omits the upload address and one uses http;
            // the final check shows the first token survives both.
            Assert.Contains("--upload-url needs a value", StandIns.Run("--setToken", "OTHER", "--origin", "https://store.example").Output);
            Assert.Contains("Enter the SELRINEX HTTPS address", StandIns.Run("--setToken", "OTHER", "--origin", "http://store.example", "--upload-url", "http://store.example/application-software/compiler/releases/my-app").Output);
            Assert.Equal("T0KEN", store.Load()!.Token);
        }
        finally { store.Clear(); }
    }
}
