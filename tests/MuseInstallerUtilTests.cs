/*
 * Runs MuseInstallerUtil against a fresh temporary tree for each test. The constructor creates the
 * common and appDir folders, Installer fills the Context the way the example host does, and
 * Dispose deletes the whole tree. InstallPrinting captures console output, which holds one line
 * per grant (the path followed by its SDDL access section), so the tests can compare grants as
 * plain text. FullLayout creates SLCache, AMT/application.xml and a copy of MuseOobeCall.exe
 * before Install or Commit runs.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Threading;
using CustomAction;
using Xunit;

public class MuseInstallerUtilTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string common, appDir;

    public MuseInstallerUtilTests()
    {
        common = Path.Combine(root, "common");
        // appDir ends with a separator, so the tests join paths by plain concatenation, as in
        // appDir + "AMT".
        appDir = Path.Combine(root, "my app") + Path.DirectorySeparatorChar;
        System.IO.Directory.CreateDirectory(common);
        System.IO.Directory.CreateDirectory(appDir);
    }

    public void Dispose()
    {
        System.IO.Directory.Delete(root, true);
    }

    // fills the Context as example/Program.cs does from /commonfilesfolder=… /appDir=…
    private MuseInstallerUtil Installer()
    {
        var installer = new MuseInstallerUtil { Context = new InstallContext() };
        installer.Context.Parameters["commonfilesfolder"] = common;
        installer.Context.Parameters["appDir"] = appDir;
        return installer;
    }

    private string InstallPrinting()
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Console.Out is restored in the finally block, so a throwing Install does not leave later
        // output going into this StringWriter.
        Console.SetOut(output);
        try { Installer().Install(new Hashtable()); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private void FullLayout()
    {
        System.IO.Directory.CreateDirectory(Path.Combine(common, "SLCache"));
        File.WriteAllText(Path.Combine(common, "SLCache", "placeholder.txt"), "");
        File.WriteAllText(Path.Combine(common, "SLCache", "other.txt"), "");
        System.IO.Directory.CreateDirectory(appDir + "AMT");
        File.WriteAllText(Path.Combine(appDir + "AMT", "application.xml"), "<application/>");
        // MuseOobeCall.exe must sit beside the test assembly; its log lands next to this copy in
        // appDir.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MuseOobeCall.exe"), appDir + "MuseOobeCall.exe");
    }

    [Fact]
    public void InstallPassesOverMissingSLCacheAndAMT()
    {
        // When SLCache and AMT are both missing, Install prints no grants and creates nothing.
        Assert.Equal("", InstallPrinting());
        Assert.Empty(System.IO.Directory.GetFileSystemEntries(common));
        Assert.Empty(System.IO.Directory.GetFileSystemEntries(appDir));
    }

    [Fact]
    public void InstallGrantsEveryoneAndDeletesPlaceholder()
    {
        FullLayout();
        string[] lines = InstallPrinting().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        // The lines must arrive in exactly this order, and the expected paths use backslash
        // separators.
        Assert.Equal(new[]
        {
            common + "\\SLCache D:(A;OICI;0x1301bf;;;WD)",
            appDir + " D:(A;OICI;CCSWWPLORC;;;WD)",
            appDir + "AMT D:(A;OICI;FA;;;WD)",
            appDir + "AMT\\application.xml D:(A;OICI;FA;;;WD)",
            appDir + "MuseOobeCall.exe D:(A;OICI;CCSWWPLORC;;;WD)",
        }, lines);
        // Only placeholder.txt is removed; other files in SLCache stay.
        Assert.False(File.Exists(Path.Combine(common, "SLCache", "placeholder.txt")));
        Assert.True(File.Exists(Path.Combine(common, "SLCache", "other.txt")));
    }

    [Fact]
    public void InstallFailsNamingMissingApplicationXml()
    {
        FullLayout();
        File.Delete(Path.Combine(appDir + "AMT", "application.xml"));

        var e = Assert.Throws<DirectoryNotFoundException>(() => InstallPrinting());
        Assert.Contains(appDir + "AMT\\application.xml", e.Message);
    }

    [Fact]
    public void CommitStartsMuseOobeCallWithApplicationXml()
    {
        FullLayout();
        Installer().Commit(new Hashtable());

        string log = appDir + "MuseOobeCall.log";
        // The log is written by a separate process, so the loop polls up to 300 times at 100 ms
        // each, about 30 seconds, before comparing.
        for (int i = 0; i < 300 && !(File.Exists(log) && new FileInfo(log).Length > 0); i++)
            Thread.Sleep(100);
        Assert.Equal(appDir + "AMT\\application.xml" + Environment.NewLine, File.ReadAllText(log));
    }
}
