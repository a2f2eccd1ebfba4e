using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Description;
using Microsoft.Win32;
using VCB_COM_4_0;
using Xunit;

// One class, so that the tests that set registry values never run beside the others.
public class VMStoragePolicyManagerTests
{
    const string ParametersKey = @"SOFTWARE\EvbeRex\CA PellaRa Backup\ClientAgent\Parameters";

    /// <summary>
    /// This static initializer runs once, so every test shares this server, and nothing stops it;
    /// its listening thread is a background thread, so it does not hold the test process open.
    /// </summary>
    static readonly string StandInUrl = StartStandIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles.txt"));

    static string StartStandIn(string profilesFile)
    {
        string prefix = "http://127.0.0.1:" + FreePort() + "/";
        new PbmServer.PbmServer(prefix, profilesFile);
        return prefix + "sdk";
    }

    static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which LocalEndpoint reports once Start has
        // run; after Stop nothing listens there, so a URL with it can also serve as a dead
        // address.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static Cookie Session(string value)
    {
        return new Cookie("vcSessionCookie", value, "/", "127.0.0.1");
    }

    static void WithRegistryValue(string name, string value, Action action)
    {
        // CreateSubKey opens the key or creates it. Writing under HKEY_LOCAL_MACHINE normally
        // needs administrator rights.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ParametersKey))
        {
            key.SetValue(name, value);
        }
        try
        {
            action();
        }
        finally
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ParametersKey))
            {
                // With false, DeleteValue does not throw if the value is already gone. The value
                // is removed outright, not set back to any value it held before.
                key.DeleteValue(name, false);
            }
        }
    }

    [Fact]
    public void GetSpbmURL_TurnsSdkIntoPbm_AndFailsOnNull()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        Assert.Equal("https://vc.example/pbm", manager.GetSpbmURL("https://vc.example/sdk"));
        // A null URL is expected to give a plain Exception with this exact message.
        Exception e = Assert.Throws<Exception>(() => manager.GetSpbmURL(null));
        Assert.Equal("exception during get SPBM url", e.Message);
    }

    [Fact]
    public void SetCredentials_FillsClientCredentials_AndRejectsNull()
    {
        ClientCredentials credentials = new ClientCredentials();
        // The flag is set to true first, so the assert below shows that SetCredentials turns it
        // off.
        credentials.SupportInteractive = true;
        VMStoragePolicyManager.SetCredentials("backup", "secret", null, credentials);
        Assert.Equal("backup", credentials.UserName.UserName);
        Assert.Equal("secret", credentials.UserName.Password);
        Assert.False(credentials.SupportInteractive);
        Assert.Throws<ArgumentNullException>(() => VMStoragePolicyManager.SetCredentials("backup", "secret", null, null));
    }

    [Fact]
    public void Log_AppendsToLogFolder_AndIgnoresMissingFolder()
    {
        // The path is a unique temp folder ending in a separator, so appending "LOG" names a
        // subfolder of it.
        string baseDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(baseDirectory);
        WithRegistryValue("VMBaseMountPath", baseDirectory, () =>
        {
            // Nothing exists to receive this message, so Log is expected to drop it without
            // throwing, which DoesNotContain checks.
            VMStoragePolicyManager.Log("no LOG folder yet");
            Directory.CreateDirectory(baseDirectory + "LOG");
            VMStoragePolicyManager.Log("backup started");
        });
        string log = File.ReadAllText(Path.Combine(baseDirectory, "LOG", "CA_VCBpopulateDB.log"));
        Assert.Contains(":backup started", log);
        Assert.DoesNotContain("no LOG folder yet", log);
        Directory.Delete(baseDirectory, true);
    }

    [Fact]
    public void Connect_ThenProfiles_GivesRequirementNamesAndIds()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        Assert.True(manager.ConnectToPBMS(StandInUrl, Session("session-1")));
        ArrayList names = new ArrayList { "existing" };
        // The expected names are appended after the existing entry, and the call returns 0.
        // "Datastore Tags" is found by name but is not in this list, because the list holds only
        // REQUIREMENT profiles.
        Assert.Equal(0, manager.GetAssociatedProfiles(names));
        Assert.Equal(new object[] { "existing", "Gold", "Silver" }, names.ToArray());
        Assert.Equal("a1f0c2d4-0002", manager.GetAssociatedProfile("Silver"));
        Assert.Equal("b7e3d9aa-0003", manager.GetAssociatedProfile("Datastore Tags"));
        // An unknown name gives an empty string once connected, whereas before any connect the
        // lookup gives null.
        Assert.Equal("", manager.GetAssociatedProfile("Bronze"));

        // Asked first, GetAssociatedProfile's profiles of every category stay out of the REQUIREMENT list.
        VMStoragePolicyManager other = new VMStoragePolicyManager();
        Assert.True(other.ConnectToPBMS(StandInUrl, Session("session-2")));
        Assert.Equal("b7e3d9aa-0003", other.GetAssociatedProfile("Datastore Tags"));
        ArrayList otherNames = new ArrayList();
        other.GetAssociatedProfiles(otherNames);
        Assert.Equal(new object[] { "Gold", "Silver" }, otherNames.ToArray());
    }

    [Fact]
    public void Reconnect_FailsWhileConnected_AndWorksAfterDisconnect()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        // Disconnecting before any connect is expected to be harmless.
        manager.DisconnectToPBMS();
        Assert.True(manager.ConnectToPBMS(StandInUrl, Session("session-1")));
        Assert.Equal("a1f0c2d4-0001", manager.GetAssociatedProfile("Gold"));
        manager.DisconnectToPBMS();

        // Another server's profiles are read afresh after a disconnect.
        string otherProfiles = Path.GetTempFileName();
        // This profile file holds one profile named Gold with a different id, so getting that id
        // shows the earlier server's profiles were dropped at disconnect.
        File.WriteAllText(otherProfiles, "d9e8f7a6-0005, Gold, REQUIREMENT\n");
        Assert.True(manager.ConnectToPBMS(StartStandIn(otherProfiles), Session("session-1")));
        Assert.Equal("d9e8f7a6-0005", manager.GetAssociatedProfile("Gold"));
        File.Delete(otherProfiles);
        manager.DisconnectToPBMS();
        Assert.True(manager.ConnectToPBMS(StandInUrl, Session("session-1")));
        // A connect while already connected is expected to fail, and the connect after that
        // failure is expected to succeed.
        Assert.False(manager.ConnectToPBMS(StandInUrl, Session("session-1")));
        Assert.True(manager.ConnectToPBMS(StandInUrl, Session("session-1")));
    }

    [Fact]
    public void Connect_FailsOnDeadPortEmptyCookieOrBadTimeout()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        Assert.False(manager.ConnectToPBMS("http://127.0.0.1:" + FreePort() + "/sdk", Session("session-1")));
        Assert.False(manager.ConnectToPBMS(StandInUrl, Session("")));
        // A timeout value that is not a number is expected to make the connect fail instead of
        // throwing.
        WithRegistryValue("SPBMTimeout", "ten", () => Assert.False(manager.ConnectToPBMS(StandInUrl, Session("session-1"))));
    }

    [Fact]
    public void Profiles_BeforeConnect_GiveNullAndLeaveListAlone()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        Assert.Null(manager.GetAssociatedProfile("Gold"));
        ArrayList names = new ArrayList { "existing" };
        Assert.Equal(0, manager.GetAssociatedProfiles(names));
        Assert.Equal(new object[] { "existing" }, names.ToArray());
    }
}
