using Hangshot;
using Xunit;

namespace Hangshot.Tests;

public class InstallerTests
{
    [Fact]
    public void InstallFlagInAnyCaseMeansSetup()
    {
        Assert.True(Installer.IsSetup(["--INSTALL"]));
        Assert.True(Installer.IsSetup(["--quiet", "--install"]));
    }

    [Fact]
    public void APlainStartIsNotSetup()
    {
        // The test host's own file name has no "setup" in it.
        Assert.False(Installer.IsSetup([]));
        Assert.False(Installer.IsSetup(["--settings", "--uninstall"]));
    }
}
