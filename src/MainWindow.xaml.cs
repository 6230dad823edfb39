namespace FlashUtility
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using static DismApi.NativeMethods;

    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name of the directory to store driver files in the 64-bit architecture.
        /// </summary>
        public const string DriverRoot64 = @"\USB_Drivers\x64";

        /// <summary>
        /// Name of the directory to store driver files in the 32-bit architecture.
        /// </summary>
        public const string DriverRoot86 = @"\USB_Drivers\x86";

        /// <summary>
        /// Name of the WIM mount directory.
        /// </summary>
        public const string MountFolder = @"WimMount";

        /// <summary>
        /// Sub path for install.wim from the Windows installation root directory.
        /// </summary>
        public const string InstallWim = @"sources\install.wim";

        /// <summary>
        /// Sub path for boot.wim from the Windows installation root directory.
        /// </summary>
        public const string BootWim = @"sources\boot.wim";

        // Flag for closing the windows during the patching progress.
        private bool patching = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            this.SrcBtn.Click += this.SrcBtn_Click;
            this.PatchBtn.Click += this.PatchBtn_Click;
            this.LogExpander.Expanded += this.LogExpander_Expanded;
            this.LogExpander.Collapsed += this.LogExpander_Collapsed;
            this.LogBox.TextChanged += this.LogBox_TextChanged;

            // Warn when running without admin rights
            if (!IsAdministrator())
            {
                // This only warns and patching stays enabled, but DISM mount and commit calls need
                // an elevated process.
                this.LogBox.AppendText("Program must be run in Administrator mode.\nPlease close and select Run as Administrator.\n");
            }
        }

        /// <summary>
        /// Function to check if the process is running with admin rights.
        /// </summary>
        /// <returns>Retuns true if running as Administrator.</returns>
        public static bool IsAdministrator()
        {
            // https://msdn.microsoft.com/en-us/library/system.security.principal.windowsprincipal(v=vs.110).aspx
            WindowsPrincipal currPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // With UAC on, an unelevated token of an administrator account is not in this role, so
            // this returns false until the app is run elevated.
            return currPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Auto scroll to end when text is added to the log box.
        private void LogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moving the caret to the end and scrolling keeps the newest log entry visible as the
            // worker appends text.
            this.LogBox.Focus();
            this.LogBox.CaretIndex = this.LogBox.Text.Length;
            this.LogBox.ScrollToEnd();
        }

        // Cancel confiramtion when clsoing the window while patching.
        protected override void OnClosing(CancelEventArgs e)
        {
            if (this.patching)
            {
                // The worker runs on a background thread that ends with the process, so closing
                // mid-patch can stop DISM between mount and unmount; Yes lets the close proceed.
                if (System.Windows.MessageBox.Show(
                    "Exiting during the patching proccess can corrupt the Windows image.\n" +
                    "Are you want to cancel patching?",
                    "Cancel Confirmation",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
            else
            {
                e.Cancel = false;
            }
        }

        // Formats the window when Log expander is closed
        private void LogExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            // Matches the window Height in the XAML, so collapsing restores the original size.
            this.WindowMain.Height = 134;
            this.LogBox.Visibility = Visibility.Collapsed;
        }

        // Formats the window when Log expander is expanded
        private void LogExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // The extra height gives the star-sized third row room to show the log box.
            this.WindowMain.Height = 241;
            this.LogBox.Visibility = Visibility.Visible;
        }

        // Setup for the patch button.
        private void PatchBtn_Click(object sender, RoutedEventArgs e)
        {
            // DISM calls block for a long time, so they run on a worker thread, and every UI
            // access from it goes through Dispatcher.Invoke.
            BackgroundWorker bw = new BackgroundWorker();
            // Set before the worker starts so that OnClosing already asks for confirmation.
            this.patching = true;

            this.LogBox.AppendText("Beginning patch process...\r\n");

            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;

            // Disable Buttons
            this.SrcTxtBox.IsReadOnly = true;
            // Disabled so a second run cannot start while the first is using the same mount
            // folder.
            this.PatchBtn.IsEnabled = false;
            this.SrcBtn.IsEnabled = false;

            // Worker thread function
            bw.DoWork += this.bw_DoWork;
            // Runs on the UI thread once the worker has ended, whether it failed or not.
            bw.RunWorkerCompleted += (s, args) =>
            {
                if (args.Error != null)
                {
                    this.UpdateLog("\nError: " + args.Error.Message);
                }

                this.patching = false;
                this.EnableButtons();
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Gets the Windows image path from the UI textbox.
        /// </summary>
        /// <returns>Windows image path from UI textbox</returns>
        private string GetSrc()
        {
            return this.SrcTxtBox.Text;
        }

        /// <summary>
        /// Control the button states.
        /// </summary>
        private void EnableButtons()
        {
            this.PatchBtn.IsEnabled = true;
            this.SrcBtn.IsEnabled = true;
            this.SrcTxtBox.IsReadOnly = false;
        }

        /// <summary>
        /// Logged output to the UI from the working thread.
        /// </summary>
        /// <param name="update">String to add to the UI log box.</param>
        private void UpdateLog(string update)
        {
            this.LogBox.AppendText(update);
        }

        /// <summary>
        /// Worker thread for patching the image.
        /// </summary>
        /// <param name="sender">Worker object sender</param>
        /// <param name="e">Worker state</param>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Creating absolute file paths
            string[] ImageNames;
            // Mounts at the root of the system drive; GetPathRoot keeps its trailing backslash, so
            // "C:\Windows\System32" gives "C:\WimMount".
            string winMountPath = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) +
                           MountFolder;
            // The worker thread cannot read the TextBox directly, so the read is marshalled to the
            // UI thread.
            string winSrc = this.Dispatcher.Invoke(new Func<string>(this.GetSrc));
            // Path.Combine adds the separator when the source has none: "E:\" and "E:\Win" give
            // "E:\sources\install.wim" and "E:\Win\sources\install.wim".
            string winPath = Path.Combine(winSrc, InstallWim);
            string bootPath = Path.Combine(winSrc, BootWim);

            // DismInitialize must succeed before any other DISM call.
            if (!this.initialize())
            {
                return;
            }

            DismProcessorArchitecture arch;
            uint numImages;

            // Get image info for x86 or x64 drivers
            if (!this.imageInfo(winPath, out ImageNames, out numImages, out arch))
            {
                DismShutdown();
                return;
            }

            // inject each windows image
            for (int i = 1; i <= numImages; i++)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog("\n\n" + ImageNames[i - 1]);
                }));

                // The first failing image stops the rest, boot.wim included.
                if (!this.injectImage(winPath, winMountPath, (uint)i, arch))
                {
                    DismShutdown();
                    return;
                }
            }

            // Patch the bootable OS
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\n\nBOOT.WIM");
            }));

            // Only index 2 of boot.wim is patched, using the architecture read from install.wim.
            if (!this.injectImage(bootPath, winMountPath, 2, arch))
            {
                DismShutdown();
                return;
            }

            // Every DISM call has been made, so a later run can initialize DISM again.
            DismShutdown();

            // Cleanup
            if (Directory.Exists(winMountPath))
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog("\nDeleting mount directory...");
                }));

                // A non-recursive delete that needs an empty folder, which only holds once every
                // image has been unmounted.
                Directory.Delete(winMountPath);
                // Checked again because the result is reported as text rather than through an
                // exception.
                var val = Directory.Exists(winMountPath) ? " Fail" : " Complete";

                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(val);
                }));
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nSUCCESS!");
            }));

            this.patching = false;
        }

        /// <summary>
        /// Passthough function to the DismInitialize DISM ApI call.
        /// </summary>
        /// <returns>Returns the status of DismInitialize</returns>
        private bool initialize()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("Initializing dism...");
            }));

            // Nonzero is a failure HRESULT. The hex format prints the int as unsigned, so -1 shows
            // as 0xFFFFFFFF.
            int status = DismInitialize(DismLogLevel.LogErrors, null, null);
            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));
                return false;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            return true;
        }

        /// <summary>
        /// Passthough function to the DismGetImageInfo DISM API call.
        /// </summary>
        /// <param name="ImagePath">Path to the Windows image (.WIM)</param>
        /// <param name="ImageNamesOut">Names of the images in the Windows image</param>
        /// <param name="NumberImagesOut">Number of images in the Windows image</param>
        /// <param name="archOut">(x64/x86) characteristics of the Windwos image (.WIM)</param>
        /// <returns>Return value of DismGetImageInfo</returns>
        private bool imageInfo(string ImagePath, out string[] ImageNamesOut, out uint NumberImagesOut, out DismProcessorArchitecture archOut)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nGetting image information...");
            }));

            IntPtr ImageInfo;
            uint NumberImages;
            // On success, ImageInfo points to NumberImages consecutive DismImageInfo structs
            // allocated by DISM.
            int status = DismGetImageInfo(ImagePath, out ImageInfo, out NumberImages);
            // The count is passed out before the status check, so a caller also receives it on
            // failure.
            NumberImagesOut = NumberImages;

            // Create string for output storage for image names
            string[] ImageNames = new string[NumberImages];

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                archOut = DismProcessorArchitecture.None;
                ImageNamesOut = ImageNames;
                return false;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\n   Number of images: " + NumberImages);
            }));

            // Get image characteristics.
            int size = Marshal.SizeOf(new DismImageInfo());
            DismImageInfo[] structImages = new DismImageInfo[NumberImages];

            for (int i = 0; i < NumberImages; i++)
            {
                structImages[i] = (DismImageInfo)Marshal.PtrToStructure(new IntPtr(ImageInfo.ToInt64() + (i * size)), typeof(DismImageInfo));

                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Capturing i is fine here because Invoke runs the lambda before the loop
                    // advances.
                    this.UpdateLog("\n" + structImages[i].ImageIndex + " " + structImages[i].ImageDescription);
                }));

                if (structImages[i].Architecture == DismProcessorArchitecture.AMD64)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.UpdateLog(" x64");
                    }));
                }
                else if (structImages[i].Architecture == DismProcessorArchitecture.IA32)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.UpdateLog(" x86");
                    }));
                }

                ImageNames[i] = structImages[i].ImageDescription;
            }

            // The records have been copied, so the buffer that DISM allocated is released.
            DismDelete(ImageInfo);

            // Use the architecture of the last image
            archOut = structImages[NumberImages - 1].Architecture;
            ImageNamesOut = ImageNames;
            return true;
        }

        /// <summary>
        /// Function to call APIs to inject drivers into a specific windows image.
        /// </summary>
        /// <param name="ImagePath">Path to the Windows image (.WIM)</param>
        /// <param name="MountPath">Path to the image mount directory</param>
        /// <param name="ImageIndex">Index value of the Windows image (.WIM)</param>
        /// <param name="arch">(x64/x86) characteristics of the Windwos image (.WIM)</param>
        /// <returns>Bolean true if successful, false otherwise</returns>
        private bool injectImage(string ImagePath, string MountPath, uint ImageIndex, DismProcessorArchitecture arch)
        {
            if (!this.mountImage(ImagePath, MountPath, ImageIndex))
            {
                return false;
            }

            // Start Session
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nBeginning session...");
            }));

            uint Session;
            // The session is opened on the mounted folder; adding drivers and committing both go
            // through this handle.
            int status = DismOpenSession(MountPath, null, null, out Session);

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                // Every failure after a successful mount goes through cleanup so the folder is
                // unmounted before returning; otherwise the next mount into it fails.
                this.cleanup(Session, MountPath);
                return false;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            // The architecture picks the driver folder, and anything other than AMD64 or IA32
            // aborts this image.
            if (arch == DismProcessorArchitecture.AMD64)
            {
                if (!this.addDriver(Session, DriverRoot64, MountPath))
                {
                    this.cleanup(Session, MountPath);
                    return false;
                }
            }
            else if (arch == DismProcessorArchitecture.IA32)
            {
                if (!this.addDriver(Session, DriverRoot86, MountPath))
                {
                    this.cleanup(Session, MountPath);
                    return false;
                }
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog("\nError unsupported architecture");
                }));

                this.cleanup(Session, MountPath);
                return false;
            }

            // Commit image
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nCommitting image...");
            }));

            // Zero handles mean no cancel event and no progress callback, so the call blocks until
            // the commit finishes.
            status = DismCommitImage(
                Session,
                0,
                default(IntPtr),
                null,
                default(IntPtr));

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                this.cleanup(Session, MountPath);
                return false;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            // On success the session is also closed and the image unmounted, so the next index can
            // mount into the same folder; if either step fails, the image counts as failed.
            return !this.cleanup(Session, MountPath);
        }

        /// <summary>
        ///  Passthough function to the DismMountImage DISM API call.
        /// </summary>
        /// <param name="ImagePath">Path to the Windows image (.WIM)</param>
        /// <param name="MountPath">Path to the image mount directory</param>
        /// <param name="ImageIndex">Index value of the Windows image (.WIM)</param>
        /// <returns>Return value of DismMountImage</returns>
        public bool mountImage(string ImagePath, string MountPath, uint ImageIndex)
        {
            // create mount directory
            if (!Directory.Exists(MountPath))
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog("\nCreating mount directory...");
                }));

                // Created once and reused, so every index and boot.wim share this single mount
                // folder.
                Directory.CreateDirectory(MountPath);
                var val = Directory.Exists(MountPath) ? " Complete" : " Fail";

                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(val);
                }));
            }

            // Mount image
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nMounting image...");
            }));

            int status = DismMountImage(
                ImagePath,
                MountPath,
                ImageIndex,
                null,
                DismImageIdentifier.ImageIndex,
                0,
                default(IntPtr),
                null,
                default(IntPtr));

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                // The log reports this one status as an image that is already mounted.
                if (status == -1052638937)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.UpdateLog("\n    Image already mounted");
                    }));
                }

                return false;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            return true;
        }

        /// <summary>
        /// Function to add the driver from the driver directory.
        /// </summary>
        /// <param name="Session">DISM api session value from DismOpenSession</param>
        /// <param name="DriverRoot">Driver sub directory</param>
        /// <param name="MountPath">Path to the image mount directory</param>
        /// <returns>Boolean value true if successful, false otherwise</returns>
        public bool addDriver(uint Session, string DriverRoot, string MountPath)
        {
            // Drivers are looked up beside the executable. GetDirectoryName drops the trailing
            // separator, which is why DriverRoot starts with one: "C:\Tool\app.exe" gives
            // "C:\Tool\USB_Drivers\x64\".
            string pathDriverDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + DriverRoot + @"\";

            int status;
            if (Directory.Exists(pathDriverDir))
            {
                // Only .inf files directly in the folder are found. An existing but empty folder
                // adds nothing and still returns true.
                string[] driverNames = Directory.GetFiles(pathDriverDir, "*.inf");

                // Add driver libraries to both boot.wim and install.wim
                for (int i = 0; i < driverNames.Length; i++)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.UpdateLog("\nAdding driver: " + Path.GetFileName(driverNames[i]) + "...");
                    }));

                    status = DismAddDriver(Session, driverNames[i], false);

                    if (status != 0)
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.UpdateLog(" Error:" + Path.GetFileName(driverNames[i]) + ": " + string.Format("0x{0:X}", status));
                        }));

                        // The first driver that fails stops the remaining ones, and the caller
                        // then unmounts.
                        return false;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            this.UpdateLog(" Complete");
                        }));
                    }
                }
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog("\nError no drivers found");
                }));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Function to close DISM session and unmount the image.
        /// </summary>
        /// <param name="Session">DISM api session value from DismOpenSession</param>
        /// <param name="MountPath">Path to the image mount directory</param>
        /// <returns>Boolean value true if there was a problem cleaning up, false otherwise</returns>
        public bool cleanup(uint Session, string MountPath)
        {
            // Unlike the other helpers, true here means that a step failed.
            bool ret = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nClosing session...");
            }));

            // The session must be closed before unmounting. Both steps run even when the first one
            // fails.
            int status = DismCloseSession(Session);

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                ret = true;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                this.UpdateLog("\nUnmounting image...");
            }));

            status = DismUnmountImage(
                MountPath,
                0,
                default(IntPtr),
                null,
                default(IntPtr));

            if (status != 0)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Error: " + string.Format("0x{0:X}", status));
                }));

                ret = true;
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    this.UpdateLog(" Complete");
                }));
            }

            return ret;
        }

        // File browser UI
        private void SrcBtn_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog folderBrowser = new FolderBrowserDialog();
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.SrcTxtBox.Text = folderBrowser.SelectedPath;
            }
        }

        private delegate void ProgressCallback(long position, long total);

        private delegate void SetProgress(double value);
    }
}
