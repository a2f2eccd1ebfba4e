using System;
using System.Collections;
using System.IO;
using System.ServiceModel.Description;
using Microsoft.Win32;
using VCB_COM_4_0;
using Xunit;

// One class, so that the tests that set registry values never run beside the others.
public class VMStoragePolicyManagerTests
{
    const string ParametersKey = @"SOFTWARE\EvbeRex\CA PellaRa Backup\ClientAgent\Parameters";

    static void WithRegistryValue(string name, string value, Action action)
    {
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
                key.DeleteValue(name, false);
            }
        }
    }

    [Fact]
    public void GetSpbmURL_TurnsSdkIntoPbm_AndFailsOnNull()
    {
        VMStoragePolicyManager manager = new VMStoragePolicyManager();
        Assert.Equal("https://vc.example/pbm", manager.GetSpbmURL("https://vc.example/sdk"));
        Exception e = Assert.Throws<Exception>(() => manager.GetSpbmURL(null));
        Assert.Equal("exception during get SPBM url", e.Message);
    }

    [Fact]
    public void SetCredentials_FillsClientCredentials_AndRejectsNull()
    {
        ClientCredentials credentials = new ClientCredentials();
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
        string baseDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(baseDirectory);
        WithRegistryValue("VMBaseMountPath", baseDirectory, () =>
        {
            VMStoragePolicyManager.Log("no LOG folder yet");
            Directory.CreateDirectory(baseDirectory + "LOG");
            VMStoragePolicyManager.Log("backup started");
        });
        string log = File.ReadAllText(Path.Combine(baseDirectory, "LOG", "CA_VCBpopulateDB.log"));
        Assert.Contains(":backup started", log);
        Assert.DoesNotContain("no LOG folder yet", log);
        Directory.Delete(baseDirectory, true);
    }
}
