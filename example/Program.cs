// Example installer host: does what the Windows installer does for this custom action, which Mono's
// installutil cannot (it passes no parameters). Arguments: /commonfilesfolder=… /appDir=… [/u]
using System;
using System.Collections;
using System.Configuration.Install;

class InstallHost
{
    static void Main(string[] args)
    {
        var installer = new CustomAction.MuseInstallerUtil();
        installer.Context = new InstallContext();
        bool uninstall = false;
        foreach (string arg in args)
        {
            if (arg == "/u") { uninstall = true; continue; }
            int eq = arg.IndexOf('=');
            installer.Context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
        }
        var state = new Hashtable();
        if (uninstall) { installer.Uninstall(state); return; }
        try
        {
            installer.Install(state);
        }
        catch
        {
            installer.Rollback(state);
            throw;
        }
        installer.Commit(state);
    }
}
