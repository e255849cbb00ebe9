/*
 * Tests the launcher end to end by running the built Launcher.exe under Mono as a child process in
 * a fresh install folder, then checking what it printed and which files it left behind. Each test
 * builds a folder with NewInstall or NewFolder and may start a FileServer holding the bytes the
 * launcher should download. It passes that server's address to Run, which hands it to the launcher
 * through environment variables. Each run happens inside the server's using block so the server is
 * still listening while the launcher downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// One line of text used as the downloaded MPCORB.DAT body; tests compare file text with it
    /// exactly to tell a replaced file from the old one.
    /// </summary>
    const string Orbits = "00001    3.34  0.15 K2555 188.70269   73.27540   80.25419   10.58778  0.0795802  (1) Ceres\n";

    //Make a new folder with the given name inside a new temp folder
    static string NewFolder(string name)
    {
        // The random middle folder keeps runs apart, and its free parent lets tests use sibling
        // paths: Run's data folder and the manifest test's escaped file both land there.
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    //Make a new Astrometrica install folder, with the Catalogs folder that Astrometrica ships with
    static string NewInstall()
    {
        string folder = NewFolder("Astrometrica");
        Directory.CreateDirectory(Path.Combine(folder, "Catalogs"));
        return folder;
    }

    //Run the built launcher under Mono in the given folder, with no key to press, and return what it printed;
    //both servers point at the given address (by default a loopback port where nothing listens),
    //and the local settings go to a data folder beside the given folder
    static string Run(string folder, string server = "http://127.0.0.1:9/")
    {
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Launcher.exe"))
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // MONO_IOMAP=all makes Mono treat file paths without regard to case or separator, so
        // backslash paths can resolve on Linux.
        start.Environment["MONO_IOMAP"] = "all";
        // Both download locations derive from one address, so FileServer keys are paths such as
        // /MPCORB.DAT.gz.
        start.Environment["MPCORB_URL"] = server + "MPCORB.DAT.gz";
        start.Environment["UPDATE_FILES_URL_BASE"] = server;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "..", "data");
        using (var launcher = Process.Start(start))
        {
            // Closing input at once means any wait for a key reads end of input instead of hanging
            // the test.
            launcher.StandardInput.Close();
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe while the test waits for it to exit.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            return output;
        }
    }

    //Serves the given files on a loopback port until it is disposed
    sealed class FileServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Address;

        public FileServer(Dictionary<string, byte[]> files)
        {
            // Binding port 0 makes the system pick a free port, which is read back and released
            // before HttpListener claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            // The accept loop runs in the background until Dispose closes the listener, which
            // makes the pending GetContextAsync fail and ends the task.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // Files are found by the request's absolute path, so keys must start with a
                    // slash; any other path gets an empty 404.
                    if (files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    static byte[] Gzip(string text)
    {
        var compressed = new MemoryStream();
        // Disposing the GZipStream before ToArray flushes its last block and trailer, so the bytes
        // form a complete archive.
        using (var gzip = new GZipStream(compressed, CompressionMode.Compress))
        {
            gzip.Write(Encoding.ASCII.GetBytes(text));
        }
        return compressed.ToArray();
    }

    [Fact]
    public void RefusesToRunOutsideTheAstrometricaFolder()
    {
        // A folder that NewInstall did not set up must stop the launcher before any update check.
        string output = Run(NewFolder("Launcher"));

        Assert.Contains("The launcher is not currently installed in your Astrometrica folder", output);
        Assert.DoesNotContain("Checking MPCORB.DAT", output);
    }

    /// <summary>
    /// -1 writes no file; 0 and 5 backdate the file by that many days, and only the five day old
    /// file crosses the two day limit.
    /// </summary>
    [Theory]
    [InlineData(-1, true)] //missing
    [InlineData(0, false)]
    [InlineData(5, true)]
    public void UpdatesMPCORBWhenMissingOrOlderThanTwoDays(int ageInDays, bool replaced)
    {
        string folder = NewInstall();
        string mpcorb = Path.Combine(folder, "Catalogs", "MPCORB.DAT");
        if (ageInDays >= 0)
        {
            File.WriteAllText(mpcorb, "old orbits");
            File.SetLastWriteTime(mpcorb, DateTime.Now.AddDays(-ageInDays));
        }

        string output;
        using (var server = new FileServer(new Dictionary<string, byte[]> { ["/MPCORB.DAT.gz"] = Gzip(Orbits) }))
        {
            output = Run(folder, server.Address);
        }

        Assert.Equal(replaced ? Orbits : "old orbits", File.ReadAllText(mpcorb));
        Assert.Contains(replaced ? "Decompressed: MPCORB.DAT.gz" : "MPCORB.DAT is up to date", output);
    }

    [Fact]
    public void KeepsTheOldMPCORBWhenTheArchiveIsCorrupt()
    {
        string folder = NewInstall();
        string mpcorb = Path.Combine(folder, "Catalogs", "MPCORB.DAT");
        File.WriteAllText(mpcorb, "old orbits");
        File.SetLastWriteTime(mpcorb, DateTime.Now.AddDays(-5));

        string output;
        // The uncompressed text is served under the .gz name, so decompression fails and the old
        // file must survive.
        using (var server = new FileServer(new Dictionary<string, byte[]> { ["/MPCORB.DAT.gz"] = Encoding.ASCII.GetBytes(Orbits) }))
        {
            output = Run(folder, server.Address);
        }

        Assert.Contains("Error extracting files", output);
        Assert.Equal("old orbits", File.ReadAllText(mpcorb));
    }

    [Fact]
    public void UpdatesTheFilesThatTheManifestLists()
    {
        string folder = NewInstall();
        // A freshly written MPCORB.DAT is up to date, so that step replaces nothing here.
        File.WriteAllText(Path.Combine(folder, "Catalogs", "MPCORB.DAT"), Orbits);
        File.WriteAllText(Path.Combine(folder, "Kept.cfg"), "kept");
        // Rows are a backslash path and a date, each served at its name's stem with .txt;
        // Kept.cfg's old date keeps the newer local copy, the ..\\ row must be refused, and the
        // malformed last row must not stop the run.
        var files = new Dictionary<string, byte[]>
        {
            ["/manifest.txt"] = Encoding.ASCII.GetBytes(
                "\\Astrometrica.cfg, 1/12/2026\n\\Catalogs\\Stars.dat, 1/12/2026\n\\Kept.cfg, 1/1/2000\n\\..\\Outside.cfg, 1/12/2026\nnot a row\n"),
            ["/Astrometrica.txt"] = Encoding.ASCII.GetBytes("settings"),
            ["/Stars.txt"] = Encoding.ASCII.GetBytes("stars"),
            ["/Kept.txt"] = Encoding.ASCII.GetBytes("replaced"),
            ["/Outside.txt"] = Encoding.ASCII.GetBytes("outside")
        };

        string output;
        using (var server = new FileServer(files))
        {
            output = Run(folder, server.Address);
        }

        Assert.Equal("settings", File.ReadAllText(Path.Combine(folder, "Astrometrica.cfg")));
        Assert.Equal("stars", File.ReadAllText(Path.Combine(folder, "Catalogs", "Stars.dat")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "Kept.cfg")));
        Assert.Contains("File up to Date", output);
        Assert.Contains("Skipping file outside the Astrometrica folder: \\..\\Outside.cfg", output);
        Assert.False(File.Exists(Path.Combine(folder, "..", "Outside.cfg")));
    }

    [Fact]
    public void MakesTheSettingsFolderAndLaunchesAstrometricaEvenWhenNeitherServerCanBeHad()
    {
        string folder = NewInstall();
        // The Astrometrica.exe built beside the tests gives the launcher a program to start, and
        // that program's printed line ends the output.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Astrometrica.exe"), Path.Combine(folder, "Astrometrica.exe"));

        // With no server given, both downloads go to the unused default port and fail.
        string output = Run(folder);

        Assert.Contains("An error occured downloading the file", output);
        Assert.Contains("Error reading manifest", output);
        // EndsWith proves launching comes last, after both failures, and that the started program
        // ran in the install folder.
        Assert.EndsWith("Launching Astrometrica\nAstrometrica stand-in started in " + folder + "\n", output);
        // Run set XDG_DATA_HOME to the data folder beside the install, so the settings folder must
        // appear there.
        Assert.True(Directory.Exists(Path.Combine(folder, "..", "data", "Astrometrica")));
    }
}
