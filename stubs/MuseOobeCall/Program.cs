// Stand-in for MuseOobeCall.exe, the outside program that the product's own installer lays into appDir:
// it checks the application.xml path that Commit passes and logs it to MuseOobeCall.log beside itself.
using System;
using System.IO;

class MuseOobeCall
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("MuseOobeCall: no such file: " + string.Join(" ", args));
            return 1;
        }
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MuseOobeCall.log"), args[0] + Environment.NewLine);
        Console.WriteLine(args[0]);
        return 0;
    }
}
