/*
 * Keeps a local Astrometrica install current and then starts it. Main first refreshes the
 * MPCORB.DAT catalog when its last write time is more than two whole days old, by downloading the
 * gzip archive beside the program and unpacking it into the Catalogs folder. It then reads a
 * comma-separated manifest of relative paths and dates from the update server, and downloads each
 * listed file whose local copy is missing or older than its date. Failures in either stage are
 * written to the console, and Astrometrica.exe is started from the working directory after both
 * stages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
class Program
{
    /// <summary>
    /// The current directory is taken as the install root for every path below, so the launcher
    /// must be run from inside the Astrometrica folder.
    /// </summary>
    static async Task Main(string[] args)
    {

        //Setup locations
        string WorkingDirectory = Directory.GetCurrentDirectory();
        // Paths are joined with backslashes, so this layout assumes Windows.
        string MPCORBLocation = WorkingDirectory + "\\Catalogs\\MPCORB.DAT";
        // The default is ten days back, so a missing catalog counts as out of date (10 > 2) and is
        // downloaded.
        DateTime MPCORBDate = DateTime.Now.AddDays(-10);

        string DownloadLocation = WorkingDirectory + "\\MPCORB.DAT.gz";
        // Setting the MPCORB_URL environment variable replaces the default archive address.
        string MPCORBURL = Environment.GetEnvironmentVariable("MPCORB_URL") ?? "https://www.minorplanetcenter.net/iau/MPCORB/MPCORB.DAT.gz";
        string Astrometrica = WorkingDirectory + "\\Astrometrica.exe";

        string configDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Astrometrica";

        // The manifest is read from this base, and each updated file is fetched from the base plus
        // the file's bare name.
        string UpdateFilesURLBase = Environment.GetEnvironmentVariable("UPDATE_FILES_URL_BASE") ?? "https://updates.example/content/distributables/astrometrica/";
        string ManifestURL = UpdateFilesURLBase + "manifest.txt";

        //Make sure local Astrometrica directory exists
        if (!Directory.Exists(configDirectory))
        {
            Directory.CreateDirectory(configDirectory);
        }

        //Get current MPCORB date
        if (File.Exists(MPCORBLocation))
        {
            // Unpacking writes a new file, which sets this time to the moment of the update; that
            // is what stops a second download on the next run.
            MPCORBDate = File.GetLastWriteTime(MPCORBLocation);
        }


        //make sure the lanucher is being run in the Astrometrica folder
        if (!WorkingDirectory.Contains("Astrometrica"))
        {
            // The folder check is a case-sensitive substring test, so any path containing
            // "Astrometrica", such as C:\Astrometrica\Launcher, passes.
            Console.WriteLine("The launcher is not currently installed in your Astrometrica folder");
            Console.WriteLine("Please move all of the \"Jaltenor Astrometrica Launcher\" files to you astrometrica install location");
            Console.WriteLine("This is usually C:\\Astrometrica");
            Console.WriteLine("Press any key to end the program");
            Console.ReadKey();
            Environment.Exit(0);
        }

        //Check the time since last update
        var TimeSinceUpDate = DateTime.Now - MPCORBDate;
        Console.WriteLine("Checking MPCORB.DAT file for updates");
        Console.WriteLine("MPCORB.DAT last Updated on " + MPCORBDate.ToString());

        //if we are out of date, update
        if (TimeSinceUpDate.Days > 2)
        {
            // TimeSpan.Days counts only whole days: a gap of 2 days 23 hours gives 2 and skips the
            // update, so at least 3 full days must pass.
            Console.WriteLine("MPCORB out of date, downloading update");
            bool downloadComplete = false;

            using (var httpClient = new HttpClient())
            {
                try
                {
                    using (var downloadStream = await httpClient.GetStreamAsync(MPCORBURL))
                    {
                        using (var FileWriter = new FileStream(DownloadLocation, FileMode.Create))
                        {

                            // The size comes from a separate request, is used only for the message
                            // below, and shows -1 when the server sends no Content-Length.
                            var fileSize = 0d;
                            //Get Content Length
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(MPCORBURL);
                            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                            {
                                fileSize = response.ContentLength;
                            }

                            Console.WriteLine("Downloading " + fileSize + " bytes");
                            await downloadStream.CopyToAsync(FileWriter);
                            Console.WriteLine("Download Complete");
                            // Set only after the copy finishes, so any exception above leaves it
                            // false and the unpacking step is skipped.
                            downloadComplete = true;
                        }
                    }
                }
                catch (HttpRequestException e)
                {
                    Console.WriteLine("An error occured downloading the file: " + e.Message);
                    Console.WriteLine("Error details: " + e.StackTrace);
                    Console.WriteLine("Press any key to end the program");
                    Console.ReadKey();
                }
                catch (Exception e)
                {
                    Console.WriteLine("An Exception occured: " + e.Message);
                    Console.WriteLine("Error details: " + e.StackTrace);
                    Console.WriteLine("Press any key to end the program");
                    Console.ReadKey();

                }
            }

            //Decompress downloaded file, once the download is complete
            FileInfo fileToDecompress = new FileInfo(DownloadLocation);
            // The gzip archive stays on disk and is overwritten by FileMode.Create on the next
            // download.
            if (downloadComplete)
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                try
                {

                    using (FileStream decompressedFileStream = File.Create(MPCORBLocation + ".tmp")) //keep the old MPCORB.DAT until the new one is whole
                    {
                        using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                        {
                            decompressionStream.CopyTo(decompressedFileStream);
                            Console.WriteLine("Decompressed: {0}", fileToDecompress.Name);
                        }
                    }
                    // File.Delete does nothing when the file is absent, and it must come before
                    // File.Move, which throws if the destination already exists.
                    File.Delete(MPCORBLocation);
                    File.Move(MPCORBLocation + ".tmp", MPCORBLocation);

                }
                catch (Exception e)
                {
                    Console.WriteLine("Error extracting files: " + e.Message);
                    Console.WriteLine("Error details: " + e.StackTrace);
                    Console.WriteLine("Press any key to end the program");
                    Console.ReadKey();
                }


            }
        }
        else
        {
            Console.WriteLine("MPCORB.DAT is up to date");
        }

        Console.WriteLine("Checking file manifest for updates");
        try
        {
            using (HttpClient client = new HttpClient()) //make sure we've setup our HttpClient
            {
                var manifestText = await client.GetStringAsync(ManifestURL); //Download our manifest
                // Each manifest row reads "path,d/M/yyyy". For example, "\Catalogs\x.cfg,5/3/2021"
                // becomes the key \Catalogs\x.cfg with the date 5 March 2021.
                List<KeyValuePair<string, DateTime>> manifest = new List<KeyValuePair<string, DateTime>>(); // trhis will hold our manfest

                //comb through the rows, turning our manifest into a list of KeyValue pairs where the key is the filename and the value is the date the file was last updated.
                foreach (var row in manifestText.Split('\n').ToList())
                {
                    List<string> fileDetails = row.Split(',').ToList();
                    // Rows that do not split into exactly two fields, such as blank lines or a
                    // trailing newline, are skipped. A bad date makes ParseExact throw, and the
                    // outer catch then abandons the whole manifest.
                    if (fileDetails.Count == 2)
                    {
                        // Trim removes the carriage return left by CRLF line endings before the
                        // date is parsed.
                        var updateDate = DateTime.ParseExact(fileDetails[1].Trim(), "d/M/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        KeyValuePair<string, DateTime> fileRecord = new KeyValuePair<string, DateTime>(fileDetails[0].Trim(), updateDate);
                        manifest.Add(fileRecord);
                    }
                }

                //comb through the files per our manifest
                try
                {
                    // One exception stops the loop, so the files after a failed one are not
                    // checked on that run.
                    foreach (var file in manifest)
                    {


                        // The key is appended directly to the directory, so it must start with a
                        // separator. GetFullPath resolves any ".." segments before the containment
                        // check.
                        string filelocation = Path.GetFullPath(WorkingDirectory + file.Key);
                        // The trailing separator keeps a sibling folder such as C:\AstrometricaOld
                        // from matching the prefix C:\Astrometrica\.
                        string baseDirectory = Path.GetFullPath(WorkingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (!filelocation.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine("Skipping file outside the Astrometrica folder: " + file.Key);
                            continue;
                        }
                        Console.WriteLine("Checking file: " + Path.GetFileName(filelocation));
                        // MinValue is earlier than any manifest date, so a missing file is always
                        // downloaded.
                        DateTime currentVersionDate = DateTime.MinValue;

                        //Check if current file exists, if it does not exist, add it
                        if (File.Exists(filelocation))
                        {
                            currentVersionDate = File.GetLastWriteTime(filelocation);
                        }

                        //If the file is out of date, download the new file
                        if (currentVersionDate < file.Value)
                        {

                            // Manifest dates fall at midnight, and a fresh download is stamped
                            // with the current time, so the file stays up to date until the
                            // manifest date moves past it.
                            Console.WriteLine("File out of date, downloading new file");

                            

                            // Only the file name goes into the URL, so files in different
                            // subfolders with the same name are fetched from the same server
                            // address.
                            string DownloadURL = UpdateFilesURLBase + Path.GetFileName(filelocation); //get the download URL
                            if (DownloadURL.Contains(".cfg")) { DownloadURL = DownloadURL.Replace(".cfg",".txt"); } //make sure the download URL ends with .txt instead of .cfg
                            if (DownloadURL.Contains(".dat")) { DownloadURL = DownloadURL.Replace(".dat", ".txt"); } //make sure the download URL ends with .txt instead of .dat

                            using (var downloadStream = await client.GetStreamAsync(DownloadURL)) //download file
                            {
                                // FileMode.Create overwrites the existing file, but the target
                                // folder must already exist, or the exception ends the loop.
                                using (var FileWriter = new FileStream(filelocation, FileMode.Create)) //Write file to disk
                                {
                                    await downloadStream.CopyToAsync(FileWriter);
                                }
                            }
                            Console.WriteLine("File Updated");



                        }
                        else
                        {
                            Console.WriteLine("File up to Date");
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error updating files: " + e.Message);
                    Console.WriteLine("Error details: " + e.StackTrace);
                }

            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error reading manifest: " + e.Message);
            Console.WriteLine("Error details: " + e.StackTrace);
            Console.WriteLine("Press any key to end the program");
            Console.ReadKey();
        }

        // Astrometrica starts even after failed updates, and Main returns without waiting for it.
        Console.WriteLine("Launching Astrometrica");

        //Start Astrometrica
        System.Diagnostics.Process.Start(Astrometrica);
    }


}
