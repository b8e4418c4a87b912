/*
 * Starts QXUpdater.exe in the Updater folder beside this program, passing "-install", or a
 * "-file:" argument naming LaptopUpdateFull.zip when that archive is in that folder.
 */
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace QXAdminSetup
{
    class Program
    {
        static void Main(string[] args)
        {
            string strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string strUpdaterPath = Path.Combine(strPath, "Updater");
            string strArg = "-install";
            if (File.Exists(Path.Combine(strUpdaterPath, "LaptopUpdateFull.zip")))
                strArg = "-file:" + "LaptopUpdateFull.zip";
            
            ProcessStartInfo infoUpdate = new ProcessStartInfo();
            infoUpdate.WorkingDirectory = strUpdaterPath;
            infoUpdate.FileName = "QXUpdater.exe";
            infoUpdate.Arguments = strArg;
            // With shell execution, WorkingDirectory is where the relative FileName is found; the
            // updater is not awaited.
            infoUpdate.UseShellExecute = true;

            Process.Start(infoUpdate);
        }
    }
}
