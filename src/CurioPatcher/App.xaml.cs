/*
 * Runs the startup and shutdown of a WPF patcher. Startup quits if another process has the same
 * name, then reads the command-line switches into properties and quits unless the OS is 64-bit. It
 * then opens a trace log file. Switches must be parsed before the log is set up, because /log and
 * /nolog change LogTo and /selfpatch decides whether the old log is deleted. A /selfpatch run
 * copies the update executable over the patcher, relaunches it and quits. Other runs prepare the
 * install folder and patch stream before normal startup. OnExit closes the log with the run time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CurioPatcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The trailing slash matters: a relative path resolved against this Uri is appended after
        /// "curio/" instead of replacing that segment.
        /// </summary>
        public static Uri PatchBaseUri { get; } = new Uri("https://patch.example/curio/", UriKind.Absolute);
        
        /// <summary>
        /// Collects every argument starting with "--", in the order given on the command line.
        /// </summary>
        public List<string> PassThroughArgs { get; } = new List<string>();

        private TextWriterTraceListener _traceListener;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Set by /selfpatch. It keeps the existing log and sends OnStartup down the
        /// copy-and-relaunch path instead of normal startup.
        /// </summary>
        private bool _selfPatching;

        public static string LaunchFilename => "Curio.exe";
        /// <summary>
        /// With the namespace CurioPatcher these give CurioPatcher.Update.exe (source) and
        /// CurioPatcher.exe (target), both in the program folder.
        /// </summary>
        public string SelfUpdateSource => Path.Combine(AppContext.BaseDirectory, $"{GetType().Namespace}.Update.exe");
        public string SelfUpdateTarget => Path.Combine(AppContext.BaseDirectory, $"{GetType().Namespace}.exe");
        public string InstallLocation => Path.Combine(AppContext.BaseDirectory, "Application");
        public string PatchStream { get; private set; }
        public bool NoUpdate { get; private set; }
        public bool NoSelfUpdate { get; private set; }
        public string NavigateTo { get; private set; }
        public bool Force { get; private set; }
        public string LogTo { get; private set; }

		protected override void OnStartup(StartupEventArgs e)
		{
            // Ensure only one instance of this program is running:
            var current = Process.GetCurrentProcess();
            // This matches by process name only, so a same-named process started from another
            // folder also counts. The count includes this process, hence more than one.
            Process[] processesByName = Process.GetProcessesByName(current.ProcessName);
            if (processesByName.Length > 1)
            {
                Shutdown();
                return;
            }

            // Setup command line arguments:
            LogTo     = Path.Combine(AppContext.BaseDirectory, "Patch.log");
            // The default log path is set before parsing so that /log can replace it and /nolog
            // can clear it.
            if (!ProcessArgs(e.Args))
            {
                Shutdown();
                return;
            }
            if (!Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show("Only compatible with 64 bit operating systems");
                Shutdown();
                return;
            }

            // Setup trace logging:
            if (!String.IsNullOrEmpty(LogTo))
            {
                // Normal runs start a fresh file. Self-patch runs skip the delete so that earlier
                // entries remain.
                if (File.Exists(LogTo) && !_selfPatching) File.Delete(LogTo);
                // AutoFlush writes each entry at once, so the log survives even if the process
                // ends before OnExit.
                Trace.AutoFlush = true;
                _traceListener = new TextWriterTraceListener(LogTo);
                _traceListener.WriteLine($"Debug Session started at: {DateTime.Now}{(_selfPatching ? " for SELF PATCH" : "")}");
                _traceListener.WriteLine("-----------------------------------------------------");
                Trace.Listeners.Add(_traceListener);

                // The stopwatch runs only while logging, matching the elapsed time that OnExit
                // writes only then.
                _stopwatch.Start();
            }

            if (_selfPatching)
            {
                try
                {
                    // Wait for process to close
                    var runningProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SelfUpdateTarget)).Where(a => { try { return a.MainModule.FileName.Equals(SelfUpdateTarget, StringComparison.OrdinalIgnoreCase); } catch (Exception) { return false; } }).ToArray();
                    // Waits with no timeout, because the copy below would fail while the target
                    // executable is still running.
                    foreach (var pr in runningProcesses) pr.WaitForExit();

                    // Update executable
                    File.Copy(SelfUpdateSource, SelfUpdateTarget, true);

                    // Start program
                    List<string> arguments = new List<string>();
                    // Only the /url value is forwarded, so NavigateTo "x" gives the argument
                    // string "/url x". Other switches are not passed on.
                    if (!string.IsNullOrEmpty(NavigateTo)) arguments.Add("/url " + NavigateTo);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = SelfUpdateTarget,
                        Arguments = string.Join(" ", arguments),
                        WorkingDirectory = AppContext.BaseDirectory
                    });
                }
                catch (Exception ex)
                {
                    // A failure to wait, copy or launch is only logged, and shutdown follows
                    // either way.
                    Trace.WriteLine("RunTasks " + ex.GetType().Name + ": " + ex.Message);
                }
                Shutdown();
                return;
            }

            DetectSettings();

			base.OnStartup(e);
		}

		private void DetectSettings()
		{
			if (!Directory.Exists(InstallLocation)) Directory.CreateDirectory(InstallLocation);

			// Determine patch stream
			PatchStream = "live";
            // Trailing separators are trimmed so that GetFileName returns the last folder name
            // rather than an empty string. For example, "C:\Games\CurioQA\" gives "CurioQA", which
            // ends with "qa", so the stream is "qa". The checks run in order and the first match
            // wins.
            string directory = Path.GetFileName(AppContext.BaseDirectory.TrimEnd('\\', '/'));
			if (directory.ToLower().EndsWith("dev")) PatchStream = "dev";
			else if (directory.ToLower().EndsWith("qa")) PatchStream = "qa";
			else if (directory.ToLower().EndsWith("exp")) PatchStream = "exp";
		}

		protected override void OnExit(ExitEventArgs e)
		{
            // The listener is null when logging was turned off with /nolog or an empty /log value.
            if (_traceListener != null)
            {
                _stopwatch.Stop();
                _traceListener.WriteLine("-----------------------------------------------------");
                _traceListener.WriteLine($"Process ran for {_stopwatch.Elapsed}");
                _traceListener.WriteLine("-----------------------------------------------------");
                // Removing the listener before closing it keeps later Trace writes away from a
                // closed writer.
                Trace.Listeners.Remove(_traceListener);
                _traceListener.Flush();
                _traceListener.Close();
            }
			base.OnExit(e);
        }

		private bool ProcessArgs(string[] args)
		{
            for (int i = 0; i < args.Length; i++)
            {
                string carg = args[i];
                // "--x" also starts with "-", but "-x" matches no case, so it only reaches
                // PassThroughArgs below.
                if(carg.StartsWith("-") || carg.StartsWith("/"))
                {
                    switch (carg.Substring(1).ToLower())
                    {
                        case "selfpatch":
                            _selfPatching = true;
                            break;
                        case "nolog":
                            LogTo = null;
                            break;
                        case "log":
                            // Value switches consume the next argument. As the last argument they
                            // are ignored.
                            if (i < args.Length - 1) LogTo = args[++i];
                            break;
                        case "force":
                            // Force beats /noupdate in either order: "/noupdate /force" resets
                            // NoUpdate to false, and "/force /noupdate" sets it to !true, which is
                            // false.
                            Force = true;
                            NoUpdate = false;
                            break;
                        case "url":
                            if (i < args.Length - 1) NavigateTo = args[++i];
                            break;
                        case "noupdate":
                            NoUpdate = !Force;
                            break;
                        case "noselfupdate":
                        case "noselfpatch":
                            NoSelfUpdate = true;
                            break;
                    }
                }
                if(carg.StartsWith("--"))
                {
                    PassThroughArgs.Add(carg);
                }
            }
            return true;
        }

    }
}
