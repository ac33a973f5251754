/*
 * Gives each test its own copy of the built program and starts it by a shell command, either
 * plainly through sh or inside a terminal made by script. The test can then type into it and poll
 * its collected output. Start must come before Type, WaitFor, WaitForExit or Kill, and Dispose
 * removes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HostService.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, started there by a command as its user
    /// starts it, with standard input to type into and the output collected.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// Read from an assembly attribute of the test assembly; Single throws unless exactly one
        /// ProgramFolder entry exists.
        /// </summary>
        public static readonly string BuiltFolder = typeof(ProgramRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "ProgramFolder").Value;

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "HostService.Tests", Guid.NewGuid().ToString("N"));
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public ProgramRun()
        {
            Directory.CreateDirectory(Folder);
            // Only the top-level files are copied, not subfolders.
            foreach (var file in Directory.GetFiles(BuiltFolder))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }

        public string Output
        {
            // A terminal ends lines with \r\n; turning them into \n lets expected texts use \n
            // alone.
            get { lock (output) { return output.ToString().Replace("\r\n", "\n"); } }
        }

        public string Config
        {
            get { return Path.Combine(Folder, "HostService.exe.config"); }
        }

        /// <summary>
        /// Runs the command in the program's folder; in a terminal, through script, as from a console.
        /// </summary>
        public ProgramRun Start(string command, bool terminal = false)
        {
            // script -q hides its own messages, -e returns the program's exit code and /dev/null
            // discards the typescript; the command sits in double quotes, so it must hold none
            // itself.
            var info = terminal ? new ProcessStartInfo("script", $"-qec \"{command}\" /dev/null") : new ProcessStartInfo("sh", $"-c \"{command}\"");
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "EventLog");
            process = Process.Start(info);
            // Reading one character at a time makes prompts that end without a newline visible to
            // WaitFor at once.
            Task.Run(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                {
                    lock (output) { output.Append((char)c); }
                }
            });
            return this;
        }

        public void Type(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        public static void WaitUntil(Func<bool> condition, Func<string> message)
        {
            // Each wait gives up after 30 seconds and fails the test with the message.
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, message());
                Thread.Sleep(100);
            }
        }

        public void WaitFor(string text)
        {
            WaitUntil(() => Output.Contains(text), () => $"No '{text}' in:\n{Output}");
        }

        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(30000), "Still running:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Kill()
        {
            process.Kill();
        }

        /// <summary>
        /// The text of each file in the folder, relative to the program's folder.
        /// </summary>
        public string[] Files(string folder)
        {
            var path = Path.Combine(Folder, folder);
            // Sorted by path; a missing folder gives an empty array.
            return Directory.Exists(path) ? Directory.GetFiles(path).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
            }
            Directory.Delete(Folder, true);
        }
    }
}
