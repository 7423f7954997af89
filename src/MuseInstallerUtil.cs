/*
 * Runs as a setup custom action that opens up folder permissions and then launches a helper
 * program. Install reads the "commonfilesfolder" and "appDir" values from Context.Parameters and
 * builds paths from them. It grants the Everyone group access rules on the SLCache folder, then on
 * the application folder and its AMT subfolder. After that it deletes a placeholder file in
 * SLCache. Commit rebuilds the same paths from "appDir" rather than reusing the fields, then
 * starts MuseOobeCall.exe with the path of application.xml as its argument.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;

namespace CustomAction
{
    /// <summary>
    /// RunInstaller(true) tells installer tools to create and run this class when the assembly is
    /// installed.
    /// </summary>
    [RunInstaller(true)]
    public class MuseInstallerUtil : Installer
    {
        /// <summary>
        /// These path fields are set inside Install and Commit from context parameters, and each
        /// method computes its own copy before using them.
        /// </summary>
        private string commonFilesFolder;
        private string slcache;
        private string placeholder;
        private string appDir;
        private string applicationFile;
        private string amtFolder;
        private string museOobeCall;
        private IContainer components = null;
        
        public MuseInstallerUtil()
        {
            InitializeComponent();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // If the parameter is absent, the null concatenates as an empty string, so slcache
            // becomes "\SLCache", a folder at the root of the current drive.
            commonFilesFolder = Context.Parameters["commonfilesfolder"];
            slcache = commonFilesFolder + "\\SLCache";
            placeholder = slcache + "\\placeholder.txt";

            if (!(string.IsNullOrEmpty(slcache)) && System.IO.Directory.Exists(slcache))
            {
                System.Security.AccessControl.DirectorySecurity dSecurity = System.IO.Directory.GetAccessControl(slcache);

                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // This is the full FileSystemRights set minus DeleteSubdirectoriesAndFiles,
                // ChangePermissions and TakeOwnership, so the granted group can read, write, run
                // and delete entries but cannot rewrite their ACLs or take ownership.
                System.Security.AccessControl.FileSystemRights fsr =
                               System.Security.AccessControl.FileSystemRights.ReadData |
                               System.Security.AccessControl.FileSystemRights.WriteData |
                               System.Security.AccessControl.FileSystemRights.AppendData |
                               System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes |
                               System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes |
                               System.Security.AccessControl.FileSystemRights.ExecuteFile |
                               System.Security.AccessControl.FileSystemRights.ReadAttributes |
                               System.Security.AccessControl.FileSystemRights.WriteAttributes |
                               System.Security.AccessControl.FileSystemRights.Delete |
                               System.Security.AccessControl.FileSystemRights.ReadPermissions |
                               System.Security.AccessControl.FileSystemRights.Synchronize;
                // WorldSid is the Everyone group; ContainerInherit plus ObjectInherit with
                // PropagationFlags.None applies the rule to SLCache itself and is inherited by
                // every subfolder and file below it.
                System.Security.AccessControl.FileSystemAccessRule fsAccessRights = new System.Security.AccessControl.FileSystemAccessRule(sid, fsr, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                dSecurity.AddAccessRule(fsAccessRights);

                // AddAccessRule only changes the in-memory security object, and nothing reaches
                // disk until SetAccessControl writes it back.
                System.IO.Directory.SetAccessControl(slcache, dSecurity);

                // FileInfo.Delete does not throw when the file is already gone; only IOException
                // is caught here, so others such as UnauthorizedAccessException propagate and fail
                // Install.
                System.IO.FileInfo theFile = new System.IO.FileInfo(placeholder);
                try
                {
                    theFile.Delete();
                }
                catch (System.IO.IOException e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }

            appDir = Context.Parameters["appDir"];
            // "AMT" is appended with no separator, so appDir must end with a backslash: "C:\App\"
            // gives "C:\App\AMT" and "C:\App\MuseOobeCall.exe".
            amtFolder = appDir + "AMT";
            applicationFile = amtFolder + "\\application.xml";
            museOobeCall = appDir + "MuseOobeCall.exe";
            
            if (!(string.IsNullOrEmpty(amtFolder)) && System.IO.Directory.Exists(amtFolder))
            {
                System.Security.AccessControl.DirectorySecurity appDirSecurity = System.IO.Directory.GetAccessControl(appDir);

                SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                // Two rules for the same group: full control, inherited by children, goes to the
                // AMT folder and application.xml, while read-and-execute goes to appDir and the
                // executable.
                FileSystemAccessRule fsAccessRights = new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                FileSystemAccessRule readExecuteRights = new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow);
                // Inheritance flags mean this read-and-execute rule also flows down from appDir to
                // its files and subfolders, including AMT.
                appDirSecurity.AddAccessRule(readExecuteRights);

                System.IO.Directory.SetAccessControl(appDir, appDirSecurity);

                System.Security.AccessControl.DirectorySecurity amtSecurity = System.IO.Directory.GetAccessControl(amtFolder);
                amtSecurity.AddAccessRule(fsAccessRights);
                System.IO.Directory.SetAccessControl(amtFolder, amtSecurity);


                System.Security.AccessControl.DirectorySecurity appXmlSecurity = System.IO.Directory.GetAccessControl(applicationFile);
                appXmlSecurity.AddAccessRule(fsAccessRights);
                System.IO.Directory.SetAccessControl(applicationFile, appXmlSecurity);


                System.Security.AccessControl.DirectorySecurity museOobeSecurity = System.IO.Directory.GetAccessControl(museOobeCall);
                museOobeSecurity.AddAccessRule(readExecuteRights);
                System.IO.Directory.SetAccessControl(museOobeCall, museOobeSecurity);
            }
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Commit(System.Collections.IDictionary savedState) {
            base.Commit(savedState);
            appDir = Context.Parameters["appDir"];
            amtFolder = appDir + "AMT";
            applicationFile = amtFolder + "\\application.xml";
            museOobeCall = appDir + "MuseOobeCall.exe";

            Process cmdProcess = new Process();
            
            cmdProcess.StartInfo.RedirectStandardOutput = false;
            // CreateNoWindow only takes effect when UseShellExecute is false, so both are set to
            // run the helper without a console window.
            cmdProcess.StartInfo.UseShellExecute = false;
            cmdProcess.StartInfo.CreateNoWindow = true;

            cmdProcess.StartInfo.FileName = museOobeCall;
            // Quoting the argument keeps an application.xml path that contains spaces as a single
            // argument.
            cmdProcess.StartInfo.Arguments = "\"" + applicationFile + "\"";

            cmdProcess.Start();
            // Dispose releases only the handle: the started program keeps running, and Commit
            // neither waits for it nor reads its exit code.
            cmdProcess.Dispose();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Rollback(System.Collections.IDictionary savedState) {
            // Only the base behaviour runs here, so ACL changes made by Install stay in place
            // after a rollback.
            base.Rollback(savedState);
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public override void Uninstall(System.Collections.IDictionary savedState) {
            base.Uninstall(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
