/*
 * A console updater runs only when its first argument is "doupdate". It reads the pipe-separated
 * file update.temp, which holds a source folder, a target folder and an executable file name. It
 * waits for that executable's process to exit and kills any instance still running. It then moves
 * the source folder's contents into the target, deletes the update files and restarts the
 * executable with the argument "updated". Copy does the moving recursively and skips any file
 * named like the running updater, recording that in a static flag.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace UpdateConsole
{
    class Program
    {
        /// <summary>
        /// Copy sets this to true when the source holds a file with the same name as this program's
        /// executable. That file is then neither copied nor deleted.
        /// </summary>
        private static bool updateUpdater;

        [STAThread]
        public static void Main(string[] args)
        {
            // Return if no arguments
            if (args.Length == 0)
            {
                return;
            }

            // Return if invalid argument
            if (args[0] != "doupdate")
            {
                return;
            }

            try
            {
                Console.WriteLine("## Updater " + Assembly.GetExecutingAssembly().GetName().Version + " - di Mario Bianchi ##");
                Console.WriteLine();

                string[] paths_temp;

                // Field 0 is the source folder, field 1 the target folder and field 2 the
                // executable file name. Fewer than three fields throws an
                // IndexOutOfRangeException, which the catch below reports. The relative name
                // resolves against the current working directory.
                paths_temp = File.ReadAllText("update.temp").Split('|');

                // Each of the five passes that still finds the process sleeps 2 seconds, so the
                // wait is at most about 10 seconds. Passes that find nothing return at once.
                for (int i = 1; i <= 5; i++)
                {
                    Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(paths_temp[2]));
                    if (processes.Length != 0)
                    {
                        Console.WriteLine("Il processo " + paths_temp[2] + " è ancora in esecuzione. Nuovo tentativo in corso... ");
                        System.Threading.Thread.Sleep(2000);
                    }

                    foreach (var process in processes)
                        process.Dispose();
                }

                // Kill the process
                foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(paths_temp[2])))
                {
                    // Any instance still alive after the waiting loop is killed here. Failures
                    // such as access denied throw into the catch below.
                    process.Kill();
                    process.Dispose();
                    Console.WriteLine("Il processo è stato terminato. Prosecuzione della procedura di aggiornamento...");
                    System.Threading.Thread.Sleep(2000);
                    
                }

                // Copy returns false only when the source folder does not exist. In that case
                // nothing is deleted or restarted, and nothing is printed.
                if (Copy(paths_temp[0], paths_temp[1]))
                {
                    // Copy deletes every file it copies, so a file left here is normally the
                    // skipped updater executable. Only when no files remain is the folder removed,
                    // together with its subfolders.
                    if (IsDirectoryEmpty(paths_temp[0]))
                        Directory.Delete(paths_temp[0], true);

                    File.Delete("update.temp");
                    File.Delete("update.zip");

                    Console.WriteLine();
                    Console.Write("Aggiornamento riuscito. Riavvio dell'applicazione in corso...");

                    // "updated" tells the restarted application that the update ran.
                    Process.Start(Path.Combine(paths_temp[1], paths_temp[2]), "updated");

                    Console.WriteLine(" OK");

                    Console.WriteLine();
                    Console.WriteLine("Procedura di aggiornamento completata con successo.");
                }
            }
            catch (Exception e)
            {
                // This catch covers reading update.temp, killing the process, copying, deleting
                // and restarting. ReadLine keeps the window open until Enter is pressed.
                Console.WriteLine("ERRORE: " + e.Message);
                Console.WriteLine();
                Console.WriteLine("Aggiornamento non riuscito. Premere un tasto per uscire.");
                Console.ReadLine();
            }
        }

        private static bool Copy(string sourceDir, string targetDir)
        {
            return Copy(sourceDir, targetDir, true);
        }

        /// <summary>
        /// Each file is copied with overwrite and then deleted from the source, so this moves files
        /// rather than copying them. The recursive call uses the two-argument overload, so
        /// subfolders always log.
        /// </summary>
        private static bool Copy(string sourceDir, string targetDir, bool logToConsole)
        {
            // Check if source directory exist
            if (!Directory.Exists(sourceDir))
            {
                return false;
            }

            // Create the target directory if required
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // Copy all files in source directory to target directory
            foreach (string filePath in Directory.GetFiles(sourceDir))
            {
                // Only bare file names are compared, so a file of that name in any subfolder is
                // also skipped.
                if (Path.GetFileName(filePath) == Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName))
                {
                    updateUpdater = true;
                }
                else
                {
                    if (logToConsole)
                    {
                        Console.Write("Copia del file " + Path.GetFileName(filePath) + "... ");
                    }

                    File.Copy(filePath, Path.Combine(targetDir, Path.GetFileName(filePath)), true);
                    if (logToConsole)
                    {
                        Console.WriteLine("OK");
                    }

                    File.Delete(filePath);
                }
            }

            // Copy all folders in source directory recursively
            foreach (string dirPath in Directory.GetDirectories(sourceDir))
            {
                if (logToConsole)
                {
                    Console.Write("Copia della cartella " + dirPath + "... ");
                }

                Copy(dirPath, Path.Combine(targetDir, Path.GetFileName(dirPath)));
                if (logToConsole)
                {
                    Console.WriteLine("OK");
                }
            }

            return true;
        }

        /// <summary>
        /// Only files directly in path are counted, so a folder holding just subfolders returns
        /// true.
        /// </summary>
        private static bool IsDirectoryEmpty(string path)
        {
            if (Directory.GetFiles(path).Length == 0)
            {
                return true;
            }

            return false;
        }
    }
}
