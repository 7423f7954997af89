// Stand-in for the Windows ACL store in builds off Windows: Mono has no file-security store, so the
// descriptors set here are kept in memory for the run and each grant is printed.
using System.Collections.Generic;
using System.Security.AccessControl;

namespace System.IO
{
    internal static class Directory
    {
        private static readonly Dictionary<string, DirectorySecurity> descriptors = new Dictionary<string, DirectorySecurity>();

        public static bool Exists(string path)
        {
            return new DirectoryInfo(path).Exists;
        }

        public static DirectorySecurity GetAccessControl(string path)
        {
            if (!Exists(path) && !new FileInfo(path).Exists)
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            DirectorySecurity security;
            return descriptors.TryGetValue(path, out security) ? security : new DirectorySecurity();
        }

        public static void SetAccessControl(string path, DirectorySecurity directorySecurity)
        {
            descriptors[path] = directorySecurity;
            Console.WriteLine(path + " " + directorySecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
        }
    }
}
