using System.Xml;
using ProxySwitcher.Core;

namespace ProxySwitcher.Core.Tests;

public class AutoStartTests
{
    [Fact]
    public void InstalledCopyReportsUnavailableOffWindowsWithoutThrowing()
    {
        var manager = new WindowsAutoStartManager();
        var expected = new AutoStartState(false, false, WindowsAutoStartManager.FailureMessage);
        Assert.Equal(expected, manager.Read());
        // A change takes the machine-wide lease first; it must be given back for the next call.
        Assert.Equal(expected, manager.SetEnabled(true));
        Assert.Equal(expected, manager.SetEnabled(false));
        Assert.Equal(20, WindowsAutoStartManager.CleanupForUninstall());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TaskXmlCheckRefusesOversizedAndDtdBeforeComparing(bool dtd)
    {
        var xml = dtd
            ? "<!DOCTYPE Task [<!ENTITY x \"y\">]><Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">&x;</Task>"
            : "<Task>" + new string(' ', 32_768) + "</Task>";
        var exception = Record.Exception(() => WindowsAutoStartManager.ValidateTaskXml(xml, "S-1-5-21-1-2-3-1001", @"C:\Program Files\ProxySwitcher\ProxySwitcher.exe"));
        Assert.IsType(dtd ? typeof(XmlException) : typeof(IOException), exception);
    }
}
