// Plays the backup agent that calls the library: Example.exe <vcenter sdk url> <session cookie value> <profile name>
using System;
using System.Collections;
using System.Net;
using VCB_COM_4_0;

class Example
{
    static void Main(string[] args)
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        // Needs at least three arguments, or indexing args throws; the cookie is scoped to path
        // "/" on the host taken from the SDK URL.
        Cookie cookie = new Cookie("vcSessionCookie", args[1], "/", new Uri(args[0]).Host);
        // The result is only printed, and the later calls run even when it is false.
        bool connected = manager.ConnectToPBMS(args[0], cookie);
        Console.WriteLine("connected: " + connected);

        ArrayList names = new ArrayList();
        // The method fills the list passed in.
        manager.GetAssociatedProfiles(names);
        foreach (string name in names)
        {
            Console.WriteLine("REQUIREMENT profile: " + name);
        }

        string id = manager.GetAssociatedProfile(args[2]);
        // A null or empty id counts as no match.
        Console.WriteLine(string.IsNullOrEmpty(id) ? "no profile named " + args[2] : args[2] + ": " + id);
        manager.DisconnectToPBMS();
    }
}
