using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests
{
    //Make a new folder with the given name inside a new temp folder
    static string NewFolder(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    //Run the built launcher under Mono in the given folder, with no key to press, and return what it printed
    static string Run(string folder)
    {
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Launcher.exe"))
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        start.Environment["MONO_IOMAP"] = "all";
        using (var launcher = Process.Start(start))
        {
            launcher.StandardInput.Close();
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void RefusesToRunOutsideTheAstrometricaFolder()
    {
        string output = Run(NewFolder("Launcher"));

        Assert.Contains("The launcher is not currently installed in your Astrometrica folder", output);
        Assert.DoesNotContain("Checking MPCORB.DAT", output);
    }
}
