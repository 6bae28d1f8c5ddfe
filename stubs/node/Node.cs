// Stand-in for the node.exe that the installer bundles beside Ixdaro.exe: a managed program, so
// Mono runs it without a run bit, that replaces itself with this machine's node. The process id,
// stdout, stderr, HasExited and Kill then all belong to node.
using System;
using System.Runtime.InteropServices;

static class Node
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        // The extra element stays null: execvp reads argv up to a null pointer.
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        // execvp returns only when it failed.
        Console.Error.WriteLine("node could not be started: errno " + Marshal.GetLastWin32Error());
        return 127;
    }
}
