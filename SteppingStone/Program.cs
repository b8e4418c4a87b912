/*
 * Acts as a self-update stepping stone. It exits at once if another copy of itself is running from
 * the same folder. Otherwise it picks the first target executable that exists next to it and waits
 * until no process of that name from this folder is left. It then copies each file of the first
 * existing update folder over the working directory, deletes that folder, and repeats for an "x64"
 * folder on 64-bit systems. Finally it starts the target with the same arguments and removes its
 * own log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SteppingStone
{
    class Program
    {
        /// <summary>
        /// Checked in order against the current working directory, so "~Fix" wins over "Fix" when
        /// both exist.
        /// </summary>
        static string[] UpdatedUpdaterFolder = new[] { "~Fix", "Fix" };
        /// <summary>
        /// The first name that exists in the program's folder becomes the target; only
        /// QXUpdater.exe gets the key-press pause on failure.
        /// </summary>
        static string[] UpdaterExeName = new[] { "QXUpdater.exe", "ReportScheduler.exe", "InitialUpload.exe", "CaseExtract.exe" };
        static int _CurrentProcessId = 0;

        static void TraceLine(string msg)
        {
            TraceLine(msg, console: true);
        }

        /// <summary>
        /// Every message goes to the trace listeners; the console copy is optional.
        /// </summary>
        static void TraceLine(string msg, bool console)
        {
            Trace.WriteLine(msg);
            if (console)
                Console.WriteLine(msg);
        }
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Starting ...");

                var me = Process.GetCurrentProcess();
                _CurrentProcessId = me.Id;
                var exeFolder = Path.GetDirectoryName(me.MainModule.FileName);

                // MainModule can throw for processes this one may not inspect; those are skipped
                // by the empty catch and never count as a duplicate.
                var ps = Process.GetProcessesByName(me.ProcessName);
                foreach (var p in ps)
                {
                    try
                    {
                        if (p.Id != me.Id
                            && Path.GetDirectoryName(p.MainModule.FileName) == exeFolder)
                        {
                            Console.WriteLine("Other version of SteppingStone is running. Exit.");
                            return;
                        }
                    }
                    catch { }

                }



                // The log is added only after the duplicate check, so an instance that exits early
                // never opens it.
                Trace.Listeners.Add(new TextWriterTraceListener("SteppingStone.log"));
                Trace.AutoFlush = true;
                TraceLine("Stepping stone has been started.", false);
                string name = null;
                foreach (var x in UpdaterExeName)
                {
                    if (File.Exists(Path.Combine(exeFolder, x)))
                    {
                        name = x;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(name))
                {
                    TraceLine("Did not find programm to update");
                    return;
                }
                TraceLine(string.Format("Updating {0}", name));


                // Compared case-insensitively, so "qxupdater.exe" would also count.
                var is_updater = string.Compare(name, "QXUpdater.exe", StringComparison.OrdinalIgnoreCase) == 0;

                // Pause in case updater is still alive
                while (true)
                {
                    // Polls once per second with no limit until no process with the target's name
                    // is running from this folder; processes whose module cannot be read are
                    // ignored.
                    var is_busy = false;
                    ps = Process.GetProcessesByName(name);
                    foreach (var x in ps)
                    {
                        try
                        {
                            if (Path.GetDirectoryName(x.MainModule.FileName) == exeFolder)
                            {
                                is_busy = true;
                                TraceLine(string.Format("Sleep one second because {0} is still active.", name), false);
                                break;
                            }
                        }
                        catch { continue; }
                    }
                    if (is_busy)
                        Thread.Sleep(1000);
                    else
                        break;
                }

                string updateFolder = null;
                foreach (var folder in UpdatedUpdaterFolder)
                {
                    if (Directory.Exists(folder))
                    {
                        updateFolder = folder;
                        break;
                    }
                }

                while (true)
                {
                    if (!string.IsNullOrEmpty(updateFolder))
                    {
                        // Old *.hbm.xml files in the program folder are removed first, so only
                        // those shipped in the update remain.
                        foreach (var x in Directory.GetFiles(Path.GetFullPath(exeFolder), "*.hbm.xml"))
                        {
                            File.Delete(x);
                        }

                        // Strips the update folder prefix and its separator, e.g. "C:\w\Fix" has
                        // length 8, so pos is 9 and "C:\w\Fix\sub\a.dll" becomes "sub\a.dll",
                        // resolved against the working directory.
                        var pos = Path.GetFullPath(updateFolder).Length + 1;
                        foreach (var x in Directory.GetFiles(Path.GetFullPath(updateFolder), "*", SearchOption.AllDirectories))
                        {
                            var dest = x.Substring(pos);
                            var dir = Path.GetDirectoryName(dest);
                            if (dir != string.Empty)
                                Directory.CreateDirectory(dir);

                            // Counts failed copy attempts; up to 3600 attempts one second apart,
                            // about an hour, with "\r" rewriting the same console line each time.
                            var i = 0;
                            TraceLine(string.Format("Copying [{0}] to [{1}]. Resolved path [{2}]", x, dest, Path.GetFullPath(dest)), false);
                            string msg = null;
                            while (true)
                            {
                                try
                                {
                                    File.Copy(x, dest, true);
                                    // After earlier failures the progress line was left open, so a
                                    // newline ends it.
                                    if (i > 0) Console.WriteLine();
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    msg = string.Format("\rHave problem copy [{0}] error [{2}] tries left [{1}]", Path.GetFileName(x), 3600 - i, ex.Message);
                                    Console.Write(msg);
                                    i++;
                                }
                                // When the attempts run out, the target is not started and the
                                // update folder is left in place for a later run.
                                if (i < 3600)
                                    Thread.Sleep(1000);
                                else
                                {
                                    if (!string.IsNullOrWhiteSpace(msg))
                                        TraceLine(msg, false);
                                    TraceLine(string.Format("Failed to update '{0}'. Please re-launch the software to try the update again.", name));
                                    if (is_updater)
                                    {
                                        Console.WriteLine("Press any key to exit.");
                                        Console.ReadKey();
                                    }
                                    return;
                                }
                            }

                        }
                        // The folder is deleted only after every file has been copied.
                        Directory.Delete(updateFolder, true);
                    }

                    //
                    // Process 64 bit version
                    //
                    if (Environment.Is64BitOperatingSystem && Directory.Exists("x64"))
                    {
                        // A second pass copies "x64" over the same destination; deleting it
                        // afterwards makes the check fail, so the loop then ends.
                        updateFolder = "x64";
                        continue;
                    }
                    break;
                }

                TraceLine(string.Format("Finish updating {0}", name));

                //
                // Prepare command line
                //

                var cmdLine = string.Join(" ", args.Select(x => string.Format("\"{0}\"", x)));
                // Each argument is wrapped in double quotes and joined with spaces before being
                // passed on to the target.
                TraceLine(string.Format("Starting {0}", name), false);
                Process.Start(name, cmdLine);
                TraceLine("Done");

                // Reached only on success; a failed delete is ignored.
                if (File.Exists("SteppingStone.log"))
                {
                    try
                    {
                        File.Delete("SteppingStone.log");
                    }
                    catch { }

                }
            }
            catch (Exception ex)
            {
                // Written to the trace only, then rethrown.
                TraceLine(ex.ToString(), false);
                throw;
            }
        }
    }
}
