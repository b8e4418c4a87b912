/*
 * Runs QXAdminSetup and SteppingStone as real processes in new temporary folders and checks what
 * they leave behind in files and standard output. Folder builds each folder from the built program
 * plus copies of QXUpdater.exe under the requested relative names. Run starts a program there and
 * queues its output line by line. Started polls started.txt for an expected line. Each test
 * arranges its files before running, so the order of setup steps within a test matters.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    // The jobs of QXAdminSetup and SteppingStone, each through the built program in a new folder.
    public class Jobs
    {
        // A new folder holding the built PROGRAM, and the stand-in under each name of STUBS, in their folders.
        static string Folder(string program, params string[] stubs)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // Copies the launcher together with its dll and runtimeconfig, since a
            // framework-dependent .NET program needs all three side by side to start.
            foreach (var file in new[] { program, program + ".dll", program + ".runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            foreach (var stub in stubs)
            {
                // Names may include subfolders, as in Updater/QXUpdater.exe, so the parent folder
                // is created first; for a bare name the parent is dir itself, which already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, stub)));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "QXUpdater.exe"), Path.Combine(dir, stub));
            }
            return dir;
        }

        // Starts FILE of DIR from DIR; its lines of output gather in OUTPUT.
        static Process Run(string dir, string file, ConcurrentQueue<string> output, params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(dir, file), args) { WorkingDirectory = dir, RedirectStandardOutput = true };
            var process = Process.Start(info);
            // Lines arrive on another thread, hence the concurrent queue; the last callback at end
            // of stream carries null Data, so the queue can hold a null entry.
            process.OutputDataReceived += (sender, e) => output.Enqueue(e.Data);
            process.BeginOutputReadLine();
            return process;
        }

        static bool Started(string dir, string line)
        {
            var started = Path.Combine(dir, "started.txt");
            // Polls for up to 10000 ms and returns false if the file never appears or never holds
            // exactly this line.
            return SpinWait.SpinUntil(() => File.Exists(started) && File.ReadAllLines(started).Contains(line), 10000);
        }

        [Fact]
        public void QXAdminSetupStartsUpdaterToInstallOrFromBundledFullUpdate()
        {
            var dir = Folder("QXAdminSetup", "Updater/QXUpdater.exe");
            var updater = Path.Combine(dir, "Updater");
            Run(dir, "QXAdminSetup", new ConcurrentQueue<string>()).WaitForExit();
            // The expected line is the program name, then the Updater folder as working directory,
            // then each argument in brackets; with no bundled zip the argument is -install.
            Assert.True(Started(updater, string.Format("QXUpdater.exe {0} [-install]", updater)));

            // An empty LaptopUpdateFull.zip in Updater is enough to switch the argument to -file:
            // with that name.
            File.WriteAllText(Path.Combine(updater, "LaptopUpdateFull.zip"), "");
            Run(dir, "QXAdminSetup", new ConcurrentQueue<string>()).WaitForExit();
            Assert.True(Started(updater, string.Format("QXUpdater.exe {0} [-file:LaptopUpdateFull.zip]", updater)));
        }

        [Fact]
        public void SteppingStoneWaitsForRunningProgramAndASecondOneEnds()
        {
            var dir = Folder("SteppingStone");
            // Uses /usr/bin/sleep under the QXUpdater.exe name as a long-lived process, so this
            // test needs a system that has it; it stays alive for 60 seconds unless killed.
            File.Copy("/usr/bin/sleep", Path.Combine(dir, "QXUpdater.exe"));
            var running = Process.Start(Path.Combine(dir, "QXUpdater.exe"), "60");
            var first = new ConcurrentQueue<string>();
            var waiting = Run(dir, "SteppingStone", first);
            Assert.True(SpinWait.SpinUntil(() => first.Contains("Updating QXUpdater.exe"), 10000));

            var second = new ConcurrentQueue<string>();
            Run(dir, "SteppingStone", second).WaitForExit();
            Assert.Contains("Other version of SteppingStone is running. Exit.", second);

            // The first instance must still be waiting after 1.5 seconds because the program is
            // still running; killing it lets that instance finish with Done.
            Assert.False(waiting.WaitForExit(1500));
            running.Kill();
            waiting.WaitForExit();
            Assert.Contains("Done", first);
        }

        [Fact]
        public void SteppingStoneWithNothingToUpdateEndsAndLeavesLog()
        {
            var dir = Folder("SteppingStone");
            var output = new ConcurrentQueue<string>();
            Run(dir, "SteppingStone", output).WaitForExit();
            Assert.Contains("Did not find programm to update", output);
            var log = File.ReadAllLines(Path.Combine(dir, "SteppingStone.log"));
            // The log must hold exactly these two lines, in this order.
            Assert.Equal(new[] { "Stepping stone has been started.", "Did not find programm to update" }, log);
        }

        [Fact]
        public void SteppingStoneAppliesUpdateAndStartsProgramAgain()
        {
            var dir = Folder("SteppingStone", "ReportScheduler.exe");
            // The assertions expect Old.hbm.xml removed, ~Fix merged into the folder and then
            // deleted, x64 lifted up and deleted, and the empty Fix kept.
            File.WriteAllText(Path.Combine(dir, "Old.hbm.xml"), "");
            Directory.CreateDirectory(Path.Combine(dir, "~Fix/sub"));
            File.WriteAllText(Path.Combine(dir, "~Fix/sub/new.txt"), "new");
            Directory.CreateDirectory(Path.Combine(dir, "Fix"));
            Directory.CreateDirectory(Path.Combine(dir, "x64"));
            File.WriteAllText(Path.Combine(dir, "x64/lib.txt"), "64");
            var output = new ConcurrentQueue<string>();
            // 'two three' is a single argument and shows up as [two three] in started.txt.
            Run(dir, "SteppingStone", output, "one", "two three").WaitForExit();

            Assert.Contains("Finish updating ReportScheduler.exe", output);
            Assert.Contains("Done", output);
            Assert.True(Started(dir, string.Format("ReportScheduler.exe {0} [one] [two three]", dir)));
            Assert.False(File.Exists(Path.Combine(dir, "Old.hbm.xml")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "sub/new.txt")));
            Assert.Equal("64", File.ReadAllText(Path.Combine(dir, "lib.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "~Fix")));
            Assert.False(Directory.Exists(Path.Combine(dir, "x64")));
            Assert.True(Directory.Exists(Path.Combine(dir, "Fix")));
            // Unlike the run with nothing to update, a successful update leaves no
            // SteppingStone.log behind.
            Assert.False(File.Exists(Path.Combine(dir, "SteppingStone.log")));
        }

        [Fact]
        public void SteppingStoneRetriesCopyThatFails()
        {
            var dir = Folder("SteppingStone", "QXUpdater.exe");
            Directory.CreateDirectory(Path.Combine(dir, "Fix"));
            File.WriteAllText(Path.Combine(dir, "Fix/data.txt"), "new");
            // A folder named data.txt blocks the copy of Fix/data.txt, forcing the retry path,
            // which reports 3600 tries left.
            Directory.CreateDirectory(Path.Combine(dir, "data.txt"));
            var output = new ConcurrentQueue<string>();
            var process = Run(dir, "SteppingStone", output);
            Assert.True(SpinWait.SpinUntil(() => output.Any(line => line != null && line.StartsWith("Have problem copy [data.txt] error [") && line.EndsWith("] tries left [3600]")), 10000));

            // Deleting the blocking folder lets a later retry succeed, after which the run ends
            // with Done and the copied content.
            Directory.Delete(Path.Combine(dir, "data.txt"));
            process.WaitForExit();
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data.txt")));
            Assert.Contains("Done", output);
        }
    }
}
