/*
 * Drives the patcher window. After the window loads, a background task hashes the patcher's own
 * executable and compares it with a server hash. If they differ, it downloads and starts the
 * replacement, then closes. Otherwise it builds a PatchEngine, waits for any running client from
 * the install folder to exit, uploads a crash log left by the last run, and starts patching.
 * Engine events report status and progress through Dispatcher.Invoke, because the work runs off
 * the UI thread. m_DontPatch stops RunTasks before patching, and a failed patch reruns RunTasks a
 * limited number of times before giving up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace CurioPatcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created anew on each RunTasks pass; the event handlers read its Status, progress and
        /// download values instead of their event arguments.
        /// </summary>
        PatchEngine m_Patcher;
        /// <summary>
        /// Set from the NoUpdate option in the constructor, or once a self-update process has
        /// started; when true, RunTasks still does the self-patch check but never patches.
        /// </summary>
        bool m_DontPatch;
        /// <summary>
        /// Static, so it counts retries across all RunTasks passes: the test retryCount-- &gt; 0
        /// passes at 3, 2 and 1, so a failing patch is rerun at most three times after the first
        /// attempt.
        /// </summary>
        static int retryCount = 3;

        /// <summary>
        /// Casts the running application object so its parsed options (install location, stream,
        /// flags) are reachable from the window.
        /// </summary>
        public App Program { get { return (App)Application.Current; } }

        public MainWindow()
        {
            InitializeComponent();
			ApplyBranding();
            // Read after branding is applied and before Window_Loaded starts the background work,
            // so RunTasks sees the final value.
            m_DontPatch = Program.NoUpdate;
		}

        /// <summary>
        /// Each setting is wrapped in Swallow so a missing value or a color string that
        /// ColorConverter rejects leaves that element's XAML default in place and does not stop the
        /// remaining settings.
        /// </summary>
        private void ApplyBranding()
        {
			string iconFile;
			string logoFile;

            Title = BrandingManager.Instance.Config.PatcherTitle;
			Swallow(() => mainBorder.BorderBrush =  new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandingManager.Instance.Config.BorderColor)));
			Swallow(() => mainBorder.BorderThickness =  new Thickness(BrandingManager.Instance.Config.BorderWidth));
			Swallow(() => mainWin.Background =  new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandingManager.Instance.Config.BackgroundColor)));
			Swallow(() => lblStatus.Foreground =  new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandingManager.Instance.Config.TextColor)));
			Swallow(() => progress.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandingManager.Instance.Config.ProgressColor)));
			Swallow(() => progressDownload.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(BrandingManager.Instance.Config.ProgressColor)));
			Swallow(() => mainWin.Width = BrandingManager.Instance.Config.WindowWidth);
			Swallow(() => mainWin.Height = BrandingManager.Instance.Config.WindowHeight);
			// All three bars hang off ProgressPos: with ProgressPos 100 the label sits at 100, the
			// patch bar at 125 and the download bar at 140.
			Swallow(() => lblStatus.Margin =  new Thickness(10,BrandingManager.Instance.Config.ProgressPos, 10, 0));
			Swallow(() => progress.Margin = new Thickness(10, BrandingManager.Instance.Config.ProgressPos+25, 10, 0));
			Swallow(() => progressDownload.Margin = new Thickness(10, BrandingManager.Instance.Config.ProgressPos+40, 10, 0));

			// Icon and logo are replaced only when the branding folder supplies those files;
			// otherwise the defaults stay.
			if(BrandingManager.Instance.TryGetBrandedFile("brand.ico", out iconFile))
				Swallow(()=> Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconFile)));

			if(BrandingManager.Instance.TryGetBrandedFile("patcher.png", out logoFile))
				Swallow(()=> logoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoFile)));
		}

        /// <summary>
        /// Runs the action and discards any exception, used for optional cosmetic settings.
        /// </summary>
        private void Swallow(Action action)
        {
			try{
				action();
			}catch(Exception){

			}
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists only once the window is loaded, so the key hook is attached
            // here rather than in the constructor.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(WndProcHook);

			// The work runs on a thread-pool task so blocking downloads and process waits do not
			// freeze the window; every UI change from it goes through Dispatcher.Invoke.
			Task.Factory.StartNew(RunTasks);
        }

        /// <summary>
        /// Order matters: self-patch first, because a replacement patcher ends this one; then the
        /// engine is initialized so PatchNeeded is known before WaitForClientClose uses it; crash
        /// logs are sent before patching can alter the install.
        /// </summary>
        private void RunTasks()
        {
            try
            {
                SelfPatch();

                if (m_DontPatch)
                    return;

                // Handlers are attached before Initialize so status raised during initialization
                // already reaches the label.
                m_Patcher = new PatchEngine(App.PatchBaseUri, Program.PatchStream, Program.InstallLocation, Program.Force);
                m_Patcher.StatusChange += m_Patcher_StatusChange;
                m_Patcher.DownloadChange += m_Patcher_DownloadChange;
                m_Patcher.PatchComplete += m_Patcher_PatchComplete;
                m_Patcher.Initialize();

                WaitForClientClose();

                DebugLogSubmission();

                MainPatch();
            }
            catch(Exception exception)
            {
                Dispatcher.Invoke(delegate (MainWindow s)
                {
                    lblStatus.Content = "Unexpected error";
                }, this);
                Trace.WriteLine($"RunTasks Exception: {exception}");
            }
        }

        /// <summary>
        /// Blocks the worker thread until every process started from the client executable in the
        /// install folder exits, but only when a patch will run.
        /// </summary>
        private void WaitForClientClose()
        {
            if (!m_Patcher.PatchNeeded && !Program.Force)
                return;

            string exeFilePath = Path.Combine(Program.InstallLocation, App.LaunchFilename);

            if (!File.Exists(exeFilePath))
                return;

            // Processes are matched by name first, then by full module path, so a same-named
            // program elsewhere is ignored; reading MainModule can throw for processes this one
            // cannot inspect, and those are treated as not matching.
            var curioProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFilePath))
                                    .Where(a => { try { return a.MainModule.FileName.Equals(exeFilePath, StringComparison.OrdinalIgnoreCase); } catch (Exception) { return false; } })
                                    .ToArray();

            if (curioProcesses.Length == 0)
                return;

            Dispatcher.Invoke(
                delegate (MainWindow s) { lblStatus.Content = "Patch Required. Please close " + BrandingManager.Instance.Config.ClientTitle + ".";}, 
             this);
            

            // Keep waiting...
            foreach (Process p in curioProcesses) p.WaitForExit();
        }

        /// <summary>
        /// A thrown exception anywhere in the check, including a hash attribute Guid.Parse rejects,
        /// is only traced, and RunTasks then goes on to normal patching.
        /// </summary>
        private void SelfPatch()
        {
            if(Program.NoSelfUpdate)
            {
                Trace.WriteLine("Aborting self patch");
                return;
            }
            try
            {
                // If we detect a self patch downloaded file, it means there was an issue with the self-update. Delete the file in case we still have problems.
                if(File.Exists(Program.SelfUpdateSource))
                    File.Delete(Program.SelfUpdateSource);

                Dispatcher.Invoke(delegate (MainWindow s) {lblStatus.Content = "Checking for self update"; }, this);

                // hash the current executable
                Guid currentPatcherVersion;
                using (var md5 = MD5.Create())
                {
                    // The 16-byte MD5 digest becomes a Guid, so the manifest's hash attribute must
                    // be written in Guid form of those bytes, whose first eight bytes are ordered
                    // differently from a plain hex digest.
                    currentPatcherVersion = new Guid(md5.ComputeHash(File.ReadAllBytes(Environment.GetCommandLineArgs()[0])));
                }

                // Get the latest hash from the server
                var patchConfig = new XmlDocument();
                // The manifest goes through a temp file that the finally block deletes whether or
                // not the download or XML load succeeds.
                var configFile = Path.GetTempFileName();
                try
                {
                    using(WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(new Uri(App.PatchBaseUri, Program.PatchStream + "/SelfPatch.xml"), configFile);
                    }

                    patchConfig.Load(configFile);
                }
                finally
                {
                    File.Delete(configFile);
                }
    
                var rootNode = patchConfig.DocumentElement;
                if (rootNode?.Attributes == null)
                {
                    Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Failed to get self-patch manifest"; }, this);
                    return;
                }

                var attrHash = rootNode.Attributes["hash"];
                if(string.IsNullOrWhiteSpace(attrHash?.Value))
                {
                    Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Failed to get self-patch manifest";}, this);
                    return;
                }

                Guid remotePatcherId = Guid.Parse(attrHash.Value);
                
                // If not same, grab the new version
                if(remotePatcherId != currentPatcherVersion)
                {
                    Trace.WriteLine("Patcher is updating...");
                    Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Patcher is updating..."; }, this);
                    
                    using(WebClient webClient = new WebClient())
                    {
                        webClient.DownloadProgressChanged += SelfUpdate_DownloadProgressChanged;
                        // The file name is built from the namespace, giving CurioPatcher.exe.dat
                        // under the stream folder.
                        webClient.DownloadFile(
                            new Uri(App.PatchBaseUri, Program.PatchStream + "/" + GetType().Namespace + ".exe.dat"), Program.SelfUpdateSource);
                    }

                    // The download is only run if its own MD5 matches the manifest hash, so a
                    // truncated or wrong file stops here with the current patcher still in charge.
                    if (!File.Exists(Program.SelfUpdateSource) || new Guid(MD5.HashData(File.ReadAllBytes(Program.SelfUpdateSource))) != remotePatcherId)
                    {
                        Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Failed to get updated patcher"; }, this);
                        return;
                    }

                    // The replacement gets /SelfPatch plus this run's URL and pass-through
                    // arguments, so it can continue with the same request.
                    List<string> args = new List<string>();
                    args.Add("/SelfPatch");
                    if(!string.IsNullOrEmpty(Program.NavigateTo))
                        args.Add("/url " + QuoteArgument(Program.NavigateTo));
                    args.AddRange(Program.PassThroughArgs);

                    try
                    {
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = Program.SelfUpdateSource,
                            Arguments = string.Join(" ", args),
                            WorkingDirectory = AppContext.BaseDirectory
                        });
                        // Set only after Process.Start succeeds, so RunTasks returns before
                        // creating the engine and this instance does not patch alongside the new
                        // one.
                        m_DontPatch = true;
                        Trace.WriteLine("Self-Patch Process Started");
                    }
                    catch(Exception e)
                    { 
                        Trace.WriteLine("Error launching patcher patcher: " + e.Message);
                        return; 
                    }

                    // If launching failed, the return above skips this and the old patcher keeps
                    // going and patches normally.
                    Dispatcher.Invoke(delegate (MainWindow s) { Close(); }, this);
                }
                else
                    Trace.WriteLine("Patcher is up to date");
            }
            catch(Exception e)
            {
                Trace.WriteLine("Exception during Self Patch Check: " + e.Message);
            }
            
        }

        /// <summary>
        /// WebClient raises this off the UI thread; it shows the download bar only once self-update
        /// progress arrives.
        /// </summary>
        private void SelfUpdate_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Dispatcher.Invoke(delegate (MainWindow s)
            {
                progressDownload.Visibility = Visibility.Visible; 
                progressDownload.Value = e.ProgressPercentage; 

            }, this);
        }

        private void MainPatch()
        {
            if(m_DontPatch)
            {
                Trace.WriteLine("Aborting main patch");
                return;
            }

            // Blocks on the worker thread; the outcome arrives through PatchComplete.
            m_Patcher.Start();
        }

        private void m_Patcher_DownloadChange(object sender, EventArgs e)
        {
            Dispatcher.Invoke(delegate (MainWindow s) 
            {
                // A zero value hides the download bar instead of showing it empty.
                progressDownload.Visibility = m_Patcher.DownloadCurrent == 0 ? Visibility.Hidden : Visibility.Visible;
                progressDownload.Value = m_Patcher.DownloadCurrent; 
            }, this);
        }

        private void m_Patcher_PatchComplete(object sender, EventArgs e)
        {
            // Launch needs the UI thread because it updates the label and closes the window. A
            // failed patch starts a fresh RunTasks pass, which repeats the self-patch check and
            // builds a new engine.
            if (m_Patcher.Succeeded)
                Dispatcher.Invoke(delegate (MainWindow s) { LaunchCurio(); }, this);
            else if (retryCount-- > 0)
                Task.Factory.StartNew(RunTasks);
        }

        private void m_Patcher_StatusChange(object sender, EventArgs e)
        {
            Dispatcher.Invoke(delegate (MainWindow s) 
            {
                lblStatus.Content = m_Patcher.Status;
                progress.Maximum = m_Patcher.ProgressTotal;
                progress.Value = m_Patcher.ProgressCurrent;
            }, this);
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Sends a crash report only when the previous run's log contains the stack-trace marker.
        /// On success the log is renamed so the same crash is not sent again. Any error shows a
        /// message for two seconds before patching continues.
        /// </summary>
        private void DebugLogSubmission()
        {
            Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Checking for crash logs..."; }, this);

            try
            {
                var logFilePath = Path.Combine(Program.InstallLocation, "output_log.txt");
                if (!File.Exists(logFilePath))
                    return;

                if (!File.ReadAllText(logFilePath).Contains("OUTPUTING STACK TRACE"))
                    return;

                Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Preparing crash report..."; }, this);
                // The trimmed copy is written beside the log so it can be zipped by path; the
                // inner finally deletes it even if zipping or upload fails.
                var trimmedLogPath = Path.Combine(Program.InstallLocation, "output_log_trimmed.txt");
                File.WriteAllText(trimmedLogPath, TrimLog(logFilePath));

                try
                {
                    // Submit
                    using (var ms = new MemoryStream())
                    {
                        // Both the full and trimmed logs are zipped into memory; Finish writes the
                        // archive's central directory, and it must run before ms.ToArray() for the
                        // uploaded bytes to form a complete archive.
                        ZipOutputStream zipStream = new ZipOutputStream(ms);

                        ZipEntry zipEntry = new ZipEntry(Path.GetFileName(logFilePath));
                        zipStream.PutNextEntry(zipEntry);
                        using (FileStream sourceStream = File.OpenRead(logFilePath))
                        {
                            sourceStream.CopyTo(zipStream);
                        }

                        zipEntry = new ZipEntry(Path.GetFileName(trimmedLogPath));
                        zipStream.PutNextEntry(zipEntry);
                        using (FileStream sourceStream = File.OpenRead(trimmedLogPath))
                        {
                            sourceStream.CopyTo(zipStream);
                        }

                        zipStream.Finish();
                    
                        ms.Flush();

                        Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Submitting crash report..."; }, this);
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers.Add("Content-Type", "multipart/form-data");
                            wc.UploadData("https://crashlogs.example/CrashLogSubmission/raw", ms.ToArray());
                        }

                        string reportedLogFilePath = Path.Combine(Program.InstallLocation, "output_log.reported.txt");

                        // File.Move fails if the target exists, so an older reported log is
                        // removed first.
                        if (File.Exists(reportedLogFilePath))
                            File.Delete(reportedLogFilePath);
                        File.Move(logFilePath, reportedLogFilePath);
                    }
                }
                finally
                {
                    File.Delete(trimmedLogPath);
                }

                Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Done."; }, this);
            }
            catch(Exception)
            {
                Dispatcher.Invoke(delegate (MainWindow s) { lblStatus.Content = "Error Submitting Crash Log."; }, this);
                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Logs up to 1048576 bytes are returned whole. Larger ones give 15360 chars from the start
        /// and 131072 chars from a seek to Length - 131072 - 1; a 2,000,000-byte file seeks to byte
        /// 1,868,927.
        /// </summary>
        private string TrimLog(string logpath)
        {
            String log = "";
            using (StreamReader reader = new StreamReader(logpath))
            {
                // If the file is really big we want to just take the top bit and the bottom bit. The first 15kB and the last 128kB.
                if (reader.BaseStream.Length > 1048576)
                {
                    char[] topCharArray = new char[15360];
                    reader.Read(topCharArray, 0, 15360);
                    log = new string(topCharArray);

                    char[] bottomCharArray = new char[131072];
                    reader.BaseStream.Seek((int)(reader.BaseStream.Length - 131072 - 1), SeekOrigin.Begin);
                    // The reader has already buffered data from the start, so that buffer is
                    // dropped after the seek; otherwise the next read would return stale text.
                    reader.DiscardBufferedData();
                    reader.Read(bottomCharArray, 0, 131072);
                    log += new string(bottomCharArray);
                }
                else
                {
                    // It's small enough to just submit the whole thing.
                    log = reader.ReadToEnd();
                }
            }
            return log;
        }

        /// <summary>
        /// The client is told to write its log to output_log.txt, the file DebugLogSubmission
        /// checks on the next run.
        /// </summary>
        private void LaunchCurio()
        {
            lblStatus.Content = "Launching " + BrandingManager.Instance.Config.ClientTitle + "...";
            string exeFilePath = Path.Combine(Program.InstallLocation, App.LaunchFilename);
            string outputPath = Path.Combine(Program.InstallLocation, "output_log.txt");

            if (!File.Exists(exeFilePath))
            {
                lblStatus.Content = BrandingManager.Instance.Config.ClientTitle + " executable not found";
                return;
            }

            List<string> args = new List<string>();
            args.Add("/patched");
            args.Add("-logFile \"" + outputPath + "\"");
            args.AddRange(Program.PassThroughArgs);
            if(!string.IsNullOrEmpty(Program.NavigateTo))
                args.Add("/url " + QuoteArgument(Program.NavigateTo));

            Process.Start(new ProcessStartInfo()
            {
                FileName = exeFilePath,
                Arguments = string.Join(" ", args),
                WorkingDirectory = Path.GetDirectoryName(exeFilePath)
            });
             
             // Close runs only after Process.Start returns; if starting the client throws, the
             // exception leaves this method before the window closes.
             Close();
        }

        /// <summary>
        /// Quotes one argument for Windows command-line parsing. Backslashes before a quote are
        /// doubled and the quote escaped, so a\"b becomes "a\\\"b". Trailing backslashes are
        /// doubled so they do not escape the closing quote: C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only the one message and key value checked below are handled, by closing the window.
        /// Every other message returns zero with handled left false, so normal processing goes on.
        /// </summary>
        IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if(msg != 0x101 || wParam != (IntPtr)27)
                return IntPtr.Zero;

            handled = true;
            Close();

            return IntPtr.Zero;
        }

    }
}
