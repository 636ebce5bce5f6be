/*
 * Measures a chosen drive's speed through four timed tests: sequential and 4K reads and writes on
 * a 1000 MiB test file. The window lists the ready drives and reads CPU, RAM, OS and motherboard
 * details from WMI. Pressing start checks free space and write access, then hands the work to a
 * BackgroundWorker. The worker chains the test file creation and the four tests in a fixed order,
 * sharing one Benchmark record and returning UI updates through Dispatcher.Invoke. The completion
 * handler restores the controls and deletes the test file, and a screenshot of the window can be
 * uploaded to an image host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows.Media.Effects;

using System.Drawing;

namespace SSD_Benchmark_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled once by ShowComputerInfo with the same text shown in the CPU, RAM, OS and
        /// motherboard labels.
        /// </summary>
        private HWINFO hw_info = new HWINFO();
        /// <summary>
        /// Shared by the UI thread and the worker thread. The start handler writes the test
        /// settings before the worker runs; the worker then writes speeds and the byte counters.
        /// </summary>
        private Benchmark BenchmarkData = new Benchmark();
        /// <summary>
        /// Readonly and created once, so the same worker runs every benchmark. The constructor
        /// wires its events once, and cancellation is polled through CancellationPending inside
        /// each test loop.
        /// </summary>
        private readonly BackgroundWorker benchmark_worker = new BackgroundWorker();

        /// <summary>
        /// Sent by UploadImage in the Authorization header as "Client-ID " followed by this value.
        /// </summary>
        private string ClientId = "YOUR_IMGUR_CLIENT_ID";

        /// <summary>
        /// 1000 × 1048576 bytes, that is 1000 MiB. This is the test file length and the span that
        /// the 4K tests divide into 160 strides.
        /// </summary>
        const long FILE_SIZE = 1048576000;
        /// <summary>
        /// One MiB. It is the block size of the sequential tests and the FileStream buffer size
        /// they use.
        /// </summary>
        const int BUFFER_SIZE = 1048576;
        /// <summary>
        /// Number of timed passes per test when the intensive box is checked; otherwise each test
        /// runs one timed pass. It also multiplies the 1000 MB size shown in the size label.
        /// </summary>
        const long INTENSIVE_MULTIPLE = 5;
        /// <summary>
        /// The Windows flag value for unbuffered file access, cast into FileOptions because the
        /// enum has no named member for it. It makes reads and writes bypass the system file cache,
        /// so the timings reflect the drive.
        /// </summary>
        const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;
        /// <summary>
        /// Reset to false only in EndBenchmark, which runs after the worker has finished or been
        /// cancelled.
        /// </summary>
        bool bDoBenchmark;

        /// <summary>
        /// Setup order matters here. The labels are blanked before the drive list and hardware info
        /// fill them, and the worker events are wired before any click can start a run.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            #region Check operative system

            // Shows a modal error and requests shutdown when the OS is older than Windows 7.
            if (!HasWindows7OrHigher())
            {
                ErrorMessage em = new ErrorMessage("Error", "Operative System not supported", "Only works in Windows 7 or higher");
                em.ShowDialog();
                Application.Current.Shutdown();
            }

            #endregion

            #region Show loading message
            // Shown without blocking while the drive list and WMI hardware queries run, and closed
            // once the constructor's setup is done.
            LoadingMessage lm = new LoadingMessage();
            lm.Show();
            #endregion

            ShowVersion();
            RemoveTextValues();
            MakeComboBox();
            ShowComputerInfo();
            
            // CancelAsync only sets CancellationPending when cancellation support is on. The start
            // button depends on this to cancel a running benchmark.
            benchmark_worker.WorkerSupportsCancellation = true;
            benchmark_worker.DoWork += new DoWorkEventHandler(benchmark_worker_DoWork);
            benchmark_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(benchmark_worker_RunWorkerCompleted);

            #region Update label benchmark size
            UpdateBenchmarkSizeLabel();
            #endregion

            #region Close loading message
            lm.Close();
            #endregion
        }

        /// <summary>
        /// Build 7600 is the first Windows 7 build, so any NT-family system at that build or later
        /// passes the check.
        /// </summary>
        private bool HasWindows7OrHigher()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            if(osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Build >= 7600)
                return true;
            return false;
        }

        private void ShowVersion()
        {
            var assembly_version = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            label_version.Content = string.Format("{0} v{1}", assembly_version.Name, assembly_version.Version);
        }

        /// <summary>
        /// Blanks the hardware labels and resets the benchmark display. It runs before
        /// ShowComputerInfo writes real values.
        /// </summary>
        private void RemoveTextValues()
        {
            label_cpu_value.Content = "";
            label_ram_value.Content = "";
            label_os_value.Content = "";
            label_mb_value.Content = "";
            ClearBenchmarkResult();
        }

        /// <summary>
        /// Returns every result label, progress bar and the percent label to the idle state. It
        /// also zeroes both byte counters, so a later UpdateProgressLabel starts from zero.
        /// </summary>
        private void ClearBenchmarkResult()
        {
            label_write_speed_seq_value.Content = "";
            label_read_speed_seq_value.Content = "";
            label_write_speed_seq_mbps_value.Content = "";
            label_read_speed_seq_mbps_value.Content = "";
            label_write_speed_4k_value.Content = "";
            label_read_speed_4k_value.Content = "";
            progressbar_write.Value = 0;
            progressbar_read.Value = 0;
            progressbar_write.IsIndeterminate = false;
            progressbar_read.IsIndeterminate = false;
            label_progress.Content = "";
            label_progress.Visibility = Visibility.Hidden;
            // Both counters must be zero before a new run. DoWork sets the total again, and each
            // test adds its bytes to the actual count.
            BenchmarkData.BenchmarkTotalBytes = 0;
            BenchmarkData.BenchmarkActualBytes = 0;
        }

        /// <summary>
        /// Adds one entry for each ready drive. Drives that are not ready, such as an empty card
        /// reader, are skipped because their TotalSize would throw.
        /// </summary>
        private void MakeComboBox()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach(var elem in drives)
            {
                if(elem.IsReady)
                {
                    // Whole GiB, truncated by long division. For example, 500107862016 bytes gives
                    // 465.
                    int totalSizeGB = (int)(elem.TotalSize / (1024 * 1024 * 1024));
                    long totalSizeBytes = elem.TotalSize;
                    string driveLetter = elem.Name;
                    // Turns a root name such as "C:\" into "C:". That form is what the WMI
                    // Win32_LogicalDisk DeviceID query in GetModelFromDrive expects.
                    driveLetter = driveLetter.Remove(driveLetter.Length - 1);
                    string itemLabel = string.Format("{0} ({1} GB)", driveLetter, totalSizeGB);
                    comboBox_drive.Items.Add(new ComboBoxItem(itemLabel, driveLetter, totalSizeBytes, totalSizeGB));
                }
            }
            // Selects the first listed drive, so a drive is selected as soon as the window opens.
            comboBox_drive.SelectedIndex = 0;
        }

        /// <summary>
        /// Each section queries one WMI class, formats a label, and stores the same text in both
        /// the window and hw_info.
        /// </summary>
        private void ShowComputerInfo()
        {
            #region CPU
            string label;

            // Takes only the first processor object. On a multi-socket machine, only the first
            // socket's cores and threads are shown.
            ManagementObject cpuInfo = new ManagementObjectSearcher("SELECT * FROM Win32_Processor").Get().Cast<ManagementObject>().First();
            label = string.Format("{0} ({1} cores / {2} threads)", cpuInfo["Name"], cpuInfo["NumberOfCores"], cpuInfo["NumberOfLogicalProcessors"]);
            label_cpu_value.Content = label;
            hw_info.CPU = label;
            #endregion

            #region RAM
            // Adds up Capacity over every memory module. For example, two 8 GiB modules give
            // 17179869184 bytes, which is shown as 16384 MB.
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
            ulong totalMemoryBytes = 0;
            foreach (var memory in searcher.Get())
            {
                totalMemoryBytes += (ulong)memory.Properties["Capacity"].Value;
            }
            // The speed comes from the first module only. When that module reports no Speed, the
            // MHz part is left out.
            ManagementObject mo = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory").Get().Cast<ManagementObject>().First();
            int totalMemoryMB = (int)(totalMemoryBytes / 1048576);
            if (mo["Speed"] != null)
                label = string.Format("{0} MB ({1} Mhz)", totalMemoryMB, mo["Speed"]);
            else
                label = string.Format("{0} MB", totalMemoryMB);
            label_ram_value.Content = label;
            hw_info.RAM = label;
            #endregion

            #region OS
            ManagementObject osInfo = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().First();
            // Whether the OS is 64-bit comes from the runtime, not from WMI.
            label = string.Format("{0} ({1} bits)", osInfo["Caption"], Environment.Is64BitOperatingSystem ? "64" : "32");
            label_os_value.Content = label;
            hw_info.OS = label;
            #endregion

            #region MB
            ManagementObject mbInfo = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard").Get().Cast<ManagementObject>().First();
            label = string.Format("{0} {1}", mbInfo["Manufacturer"], mbInfo["Product"]);
            label_mb_value.Content = label;
            hw_info.MB = label;
            #endregion
        }

        /// <summary>
        /// Walks two WMI associations, from the logical disk ("C:") to its partitions and then from
        /// a partition to its physical disk. It returns the first disk model found, and returns
        /// "Unknown" when nothing matches or any query throws.
        /// </summary>
        private string GetModelFromDrive(string driveLetter)
        {
            try
            {
                // The doubled braces are escapes for string.Format. They produce literal braces in
                // the WQL ASSOCIATORS OF query.
                using (var partitionSearcher = new ManagementObjectSearcher(string.Format(
                       "ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{0}'}} " +
                       "WHERE ResultClass=Win32_DiskPartition", driveLetter)))
                {
                    foreach (ManagementObject partition in partitionSearcher.Get())
                    {
                        // The partition DeviceID from the first query becomes the key for the disk
                        // query.
                        using (var diskSearcher = new ManagementObjectSearcher(string.Format(
                               "ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{0}'}} " +
                               "WHERE ResultClass=Win32_DiskDrive", partition["DeviceID"])))
                        {
                            foreach (ManagementObject disk in diskSearcher.Get())
                            {
                                // Returns as soon as one disk is found. The using blocks still
                                // dispose both searchers on the way out.
                                return (string)disk["Model"];
                            }
                        }
                    }
                }
            }
            catch
            {
                return "Unknown";
            }
            return "Unknown";
        }

        /// <summary>
        /// Tests write access by creating a randomly named one-byte-buffer file. DeleteOnClose
        /// removes it when the using block disposes it, and any exception, such as access denied,
        /// counts as not writable.
        /// </summary>
        private bool IsDirectoryWritable(string dirPath)
        {
            try
            {
                // The empty block is on purpose: creating the file is the whole test, and
                // disposing it deletes it.
                using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 1 when the selected drive has more than 2147483648 bytes (2 GiB) free, 0 when it
        /// has less, and -1 when no ready drive matches the selected letter. As a side effect it
        /// records the drive size in whole GiB.
        /// </summary>
        public int CheckIfDriveHasSpace()
        {
            string driveLetter = ((ComboBoxItem)comboBox_drive.SelectedItem).driveLetter;
            string driveQuery = driveLetter + "\\";
            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady && drive.Name.Equals(driveQuery))
                {
                    // Truncated to whole GiB by three integer divisions.
                    BenchmarkData.Drive_Space = (int)(drive.TotalSize / 1024 / 1024 / 1024);
                    long free_space = drive.AvailableFreeSpace;
                    // Uses the free space available to the current user, which can be lower than
                    // the drive's total free space when quotas apply.
                    if(free_space > 2147483648)
                        return 1;
                    return 0;
                }
            }
            return -1;
        }

        #region Benchmark Events

        /// <summary>
        /// The same button both starts and cancels. Before starting, it checks that the drive
        /// exists, has space, and accepts a test file, falling back to the user profile on the
        /// system drive. It then sets up the UI and launches the worker.
        /// </summary>
        private void button_start_benchmark_Click(object sender, RoutedEventArgs e)
        {
            if (bDoBenchmark)
            {
                // Only asks the worker to stop. The worker clears the results at its next
                // CancellationPending check, and EndBenchmark restores the button when
                // RunWorkerCompleted fires.
                benchmark_worker.CancelAsync();
                return;
            }

            // Each check calls CheckIfDriveHasSpace again, so the drive list is queried twice
            // before a run.
            if (CheckIfDriveHasSpace() == -1)
            {
                ErrorMessage em = new ErrorMessage("Error", "Can't detect your drive", "Check if it is connected");
                em.ShowDialog();
                return;
            }

            if (CheckIfDriveHasSpace() == 0)
            {
                ErrorMessage em = new ErrorMessage("Error", "Your drive does not have enough space", "2GB are required at least");
                em.ShowDialog();
                return;
            }

            string driveLetter = ((ComboBoxItem)comboBox_drive.SelectedItem).driveLetter;
            string driveBase = driveLetter + "\\";
            BenchmarkData.Drive_Letter = driveBase;
            BenchmarkData.Test_File = driveBase + "SSD_Benchmark.bin";

            // When the drive root cannot be written, the system drive gets a fallback. Root
            // folders there often need elevation, while the user profile folder usually does not.
            if (!IsDirectoryWritable(driveBase))
            {
                // GetPathRoot gives a root such as "C:\", which has the same form as driveBase, so
                // Equals can compare them.
                string drivePath = Path.GetPathRoot(Environment.SystemDirectory);
                if (drivePath.Equals(driveBase))
                {
                    var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!IsDirectoryWritable(userProfilePath))
                    {
                        PrintErrorMessage(userProfilePath);
                        return;
                    }
                    // The test file moves to the profile folder on the same drive, so the speeds
                    // still measure the chosen drive.
                    BenchmarkData.Test_File = userProfilePath + "\\SSD_Benchmark.bin";
                }
                else
                {
                    PrintErrorMessage(driveBase);
                    return;
                }
            }
                        
            // Removes a file left behind by an earlier run, so that PrepareTestFile creates a
            // fresh one.
            if (File.Exists(BenchmarkData.Test_File))
                File.Delete(BenchmarkData.Test_File);

            ClearBenchmarkResult();

            #region Recalculate benchmark size for label
            // Produces the same text as UpdateBenchmarkSizeLabel: 1000 MB, or 5000 MB when
            // intensive.
            long size = 1000;
            label_benchmark_size.Content = string.Format("(test size: {0} MB)", checkbox_intensive.IsChecked == true ? size * INTENSIVE_MULTIPLE : size);
            #endregion

            // Can block the UI thread while the two WMI queries run.
            BenchmarkData.Drive_Model = GetModelFromDrive(driveLetter);

            comboBox_drive.IsEnabled = false;
            checkbox_intensive.IsEnabled = false;

            // Copied into BenchmarkData because the worker thread reads it from there instead of
            // touching the checkbox.
            BenchmarkData.Intensive = checkbox_intensive.IsChecked.Value;

            #region UI changes
            button_start_benchmark.Content = "Cancel Benchmark";
            button_start_benchmark.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF950000");
            label_progress.Visibility = Visibility.Visible;
            label_progress.Content = "0%";
            #endregion

            // Set on the UI thread before the worker starts, so that a quick second click cannot
            // start the busy worker again. While true, the start button acts as cancel and the
            // upload, exit and drive refresh actions are refused.
            bDoBenchmark = true;

            benchmark_worker.RunWorkerAsync();
        }

        private void PrintErrorMessage(string dirPath)
        {
            ErrorMessage em = new ErrorMessage("Error", "No write permissions to benchmark path", "Try to run the program as Administrator");
            em.ShowDialog();
        }

        /// <summary>
        /// Runs on the worker thread. It sets the expected byte total, then runs the preparation
        /// and the four tests strictly in order. Any step returning false, on cancel or error,
        /// stops the chain; that step has already set e.Cancel and cleared the display.
        /// </summary>
        private void benchmark_worker_DoWork(object sender, DoWorkEventArgs e)
        {
            #region Benchmark size

            // 160 blocks of 4096 bytes, that is 655360 bytes moved per 4K pass.
            long filesize_4k_long = 160L * 4096L;
            // Matches the bytes that the steps add to BenchmarkActualBytes. Normal mode gives
            // 1048576000 + 4 × 1049231360 = 5245501440: creation, plus a warm-up and one timed
            // pass for each test. Intensive mode gives 1048576000 + 12 × 1049231360 = 13639352320:
            // a warm-up and five timed passes per test.
            if (BenchmarkData.Intensive)
                BenchmarkData.BenchmarkTotalBytes = FILE_SIZE + 2 * (1 + INTENSIVE_MULTIPLE) * (FILE_SIZE + filesize_4k_long);
            else
                BenchmarkData.BenchmarkTotalBytes = FILE_SIZE + 4 * (FILE_SIZE + filesize_4k_long);

            #endregion

            // The order matters. The read tests need the file written by PrepareTestFile, and
            // WriteSpeedSeq re-creates the file that WriteSpeed4K then opens.
            if(PrepareTestFile(sender, e))
            {
                if(ReadSpeedSeq(sender, e))
                {
                    if (ReadSpeed4K(sender, e))
                    {
                        if (WriteSpeedSeq(sender, e))
                        {
                            WriteSpeed4K(sender, e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes 1000 MiB of zeros in unbuffered write-through mode so that the read tests have
        /// real data on disk. It returns false, with e.Cancel set and the display cleared, on
        /// cancellation or any I/O error.
        /// </summary>
        private bool PrepareTestFile(object sender, DoWorkEventArgs e)
        {
            #region Prepare testing file
            bool bError = false;
            try
            {
                // Failures here are caught by the outer catch (P-2). Failures after the file is
                // open go to the inner catch (P-1), whose finally closes the stream.
                var fs = File.Create(BenchmarkData.Test_File, BUFFER_SIZE, FileOptions.WriteThrough | FILE_FLAG_NO_BUFFERING);
                try
                {
                    // Invoke is synchronous. The worker waits until the UI thread has applied the
                    // labels before it starts writing.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_read_speed_seq_value.Content = "creating test file...";
                        label_read_speed_4k_value.Content = "in queue...";
                        label_write_speed_seq_value.Content = "in queue...";
                        label_write_speed_4k_value.Content = "in queue...";
                        label_read_speed_seq_mbps_value.Content = "";
                        label_write_speed_seq_mbps_value.Content = "";
                    }));

                    byte[] aux_buffer = new byte[BUFFER_SIZE];
                    // 1000 blocks of BUFFER_SIZE fill exactly FILE_SIZE bytes.
                    int target_blocks = 1000;
                    for (int i = 0; i < target_blocks; i++)
                    {
                        if (benchmark_worker.CancellationPending)
                        {
                            // Returning from inside the try still runs the finally, so the stream
                            // is closed before the cancel result reaches DoWork.
                            Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                            e.Cancel = true;
                            return false;
                        }

                        fs.Write(aux_buffer, 0, BUFFER_SIZE);
                        BenchmarkData.BenchmarkActualBytes += BUFFER_SIZE;
                    }
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: P-1", "Please report this error to the author"); em.ShowDialog(); }));
                    bError = true;
                }
                finally
                {
                    // Closing the stream before returning lets the next test open the file. Each
                    // test opens it with FileShare.None.
                    if (fs != null)
                        fs.Dispose();
                }
            }
            catch
            {
                // The stream was never opened on this path, so there is nothing to dispose.
                Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: P-2", "Please report this error to the author"); em.ShowDialog(); }));
                bError = true;
            }

            // Both catch blocks lead here. After the error dialog closes, the display is cleared
            // and e.Cancel is set, so the completion handler treats the run as cancelled.
            if(bError)
            {
                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                e.Cancel = true;
                return false;
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Reads the whole file once untimed as a warm-up, then times one or five full passes of 1
        /// MiB blocks, rewinding after each. It keeps the fastest pass, publishes it in MB/s and
        /// Mb/s, and stores it for the read bar.
        /// </summary>
        private bool ReadSpeedSeq(object sender, DoWorkEventArgs e)
        {
            #region Read Sequential speed
            
            var sw = new Stopwatch();
            double passSpeed = 0, maxSpeed = 0;
            int testedBlocks = 0;
            bool bError = false;
            try
            {
                // FileShare.None keeps other processes from opening the file during the test.
                // WriteThrough has no effect on a read-only stream, while the no-buffering flag
                // makes every read go to the drive.
                var fs = new FileStream(BenchmarkData.Test_File, FileMode.Open, FileAccess.Read, FileShare.None, BUFFER_SIZE, FileOptions.WriteThrough | FILE_FLAG_NO_BUFFERING);
                try
                {
                    byte[] aux_buffer = new byte[BUFFER_SIZE];
                    int target_blocks = 1000;

                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_read_speed_seq_value.Content = "preparing test...";
                    }));

                    // This untimed pass counts toward progress but not toward speed.
                    for (int i = 0; i < target_blocks; i++)
                    {
                        if (benchmark_worker.CancellationPending)
                        {
                            Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                            e.Cancel = true;
                            return false;
                        }

                        fs.Read(aux_buffer, 0, BUFFER_SIZE);
                        BenchmarkData.BenchmarkActualBytes += BUFFER_SIZE;
                    }

                    // Rewinds so that each timed pass reads the same 1000 MiB from the start.
                    fs.Seek(0, SeekOrigin.Begin);

                    Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));
                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_read_speed_seq_value.Content = "performing test...";
                        progressbar_read.IsIndeterminate = true;
                    }));
                    // A new pass starts only after the previous one finished. A cancel inside a
                    // pass returns before its speed is used.
                    for (int i = 0; i < (BenchmarkData.Intensive ? INTENSIVE_MULTIPLE : 1); i++)
                    {
                        testedBlocks = 0;

                        sw.Restart();
                        for (int j = 0; j < target_blocks; j++)
                        {
                            if (benchmark_worker.CancellationPending)
                            {
                                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                                e.Cancel = true;
                                return false;
                            }

                            fs.Read(aux_buffer, 0, BUFFER_SIZE);
                            BenchmarkData.BenchmarkActualBytes += BUFFER_SIZE;
                            testedBlocks += 1;
                        }
                        sw.Stop();

                        fs.Seek(0, SeekOrigin.Begin);

                        Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));

                        // Each unit is one MiB, so testedBlocks * 1048576 / 1000 bytes per
                        // millisecond equals decimal MB/s. For example, 1000 MiB in 2000 ms gives
                        // 1000 * 1048.576 / 2000 = 524.288 MB/s.
                        passSpeed = testedBlocks * (1024.0 * 1024.0 / 1000.0) / sw.Elapsed.TotalMilliseconds;

                        if (passSpeed > maxSpeed)
                            maxSpeed = passSpeed;
                    }
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: SR-1", "Please report this error to the author"); em.ShowDialog(); }));
                    bError = true;
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: SR-2", "Please report this error to the author"); em.ShowDialog(); }));
                bError = true;
            }

            if (bError)
            {
                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                e.Cancel = true;
                return false;
            }

            // Rounded to two decimals before display and storage. Mb/s is that rounded value times
            // 8, for example 524.29 MB/s gives 4194.32 Mb/s.
            maxSpeed = Math.Round(maxSpeed, 2);
            double maxSpeed_mbps = maxSpeed * 8.0;
            string temp_str_MB = string.Format("{0} MB/s", maxSpeed);
            string temp_str_Mb = string.Format("({0} Mb/s)", maxSpeed_mbps);
            this.Dispatcher.Invoke(new Action(() => { label_read_speed_seq_value.Content = temp_str_MB; label_read_speed_seq_mbps_value.Content = temp_str_Mb; }));
            BenchmarkData.Read_MaxSpeed_Seq = maxSpeed;

            // Sets the read bar from the sequential read speed and ends its indeterminate
            // animation.
            this.Dispatcher.Invoke(new Action(() => { UpdateReadProgressBar(); }));

            return true;

            #endregion
        }

        /// <summary>
        /// Same structure as ReadSpeedSeq, but each pass reads 160 single 4096-byte blocks spread
        /// across the file by a fixed forward seek. This measures small scattered reads instead of
        /// streaming.
        /// </summary>
        private bool ReadSpeed4K(object sender, DoWorkEventArgs e)
        {
            #region Read 4K speed
            var sw = new Stopwatch();
            double passSpeed = 0, maxSpeed = 0;
            int testedBlocks = 0;
            bool bError = false;
            try
            {
                // A 4096-byte buffer matches the block size. With unbuffered access, transfers and
                // positions need to stay sector aligned.
                var fs = new FileStream(BenchmarkData.Test_File, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.WriteThrough | FILE_FLAG_NO_BUFFERING);
                try
                {
                    byte[] aux_buffer = new byte[4096];
                    int target_blocks = 160;
                    // 1048576000 / 160 = 6553600 bytes. After each 4096-byte read the position
                    // moves forward by this amount, so blocks start 6557696 bytes apart. Both
                    // numbers are multiples of 4096.
                    long target_offset = FILE_SIZE / target_blocks;

                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_read_speed_4k_value.Content = "preparing test...";
                        progressbar_read.IsIndeterminate = false;
                    }));

                    // The untimed warm-up walks the same 160 positions as the timed passes.
                    for (int i = 0; i < target_blocks; i++)
                    {
                        if (benchmark_worker.CancellationPending)
                        {
                            Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                            e.Cancel = true;
                            return false;
                        }

                        fs.Read(aux_buffer, 0, 4096);
                        BenchmarkData.BenchmarkActualBytes += 4096;
                        // Moves relative to the current position, which the read has already
                        // advanced by 4096.
                        fs.Seek(target_offset, SeekOrigin.Current);
                    }

                    fs.Seek(0, SeekOrigin.Begin);

                    Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));
                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_read_speed_4k_value.Content = "performing test...";
                        progressbar_read.IsIndeterminate = true;
                    }));
                    for (int i = 0; i < (BenchmarkData.Intensive ? INTENSIVE_MULTIPLE : 1); i++)
                    {
                        testedBlocks = 0;

                        sw.Restart();
                        for (int j = 0; j < target_blocks; j++)
                        {
                            if (benchmark_worker.CancellationPending)
                            {
                                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                                e.Cancel = true;
                                return false;
                            }

                            fs.Read(aux_buffer, 0, 4096);
                            BenchmarkData.BenchmarkActualBytes += 4096;
                            fs.Seek(target_offset, SeekOrigin.Current);
                            testedBlocks += 1;
                        }
                        sw.Stop();

                        fs.Seek(0, SeekOrigin.Begin);

                        Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));

                        // 4.096 is 4096 bytes divided by 1000, so bytes per millisecond becomes
                        // decimal MB/s. For example, 160 blocks in 50 ms gives 160 × 4.096 / 50 =
                        // 13.1072 MB/s.
                        passSpeed = testedBlocks * 4.096 / sw.Elapsed.TotalMilliseconds;
                        if (passSpeed > maxSpeed)
                            maxSpeed = passSpeed;
                    }
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: 4KR-1", "Please report this error to the author"); em.ShowDialog(); }));
                    bError = true;
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: 4KR-2", "Please report this error to the author"); em.ShowDialog(); }));
                bError = true;
            }

            if (bError)
            {
                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                e.Cancel = true;
                return false;
            }

            maxSpeed = Math.Round(maxSpeed, 2);
            string temp_str_MB = string.Format("{0} MB/s", maxSpeed);
            this.Dispatcher.Invoke(new Action(() => { label_read_speed_4k_value.Content = temp_str_MB; }));
            BenchmarkData.Read_MaxSpeed_4k = maxSpeed;

            // Called again after the 4K test. The bar still shows the sequential read speed; this
            // call only turns off the indeterminate state set by the 4K passes.
            this.Dispatcher.Invoke(new Action(() => { UpdateReadProgressBar(); }));

            return true;
            #endregion
        }

        /// <summary>
        /// Re-creates the test file, then writes 1000 MiB untimed as a warm-up. It then times one
        /// or five passes that overwrite the file from the start, and keeps the fastest pass.
        /// </summary>
        private bool WriteSpeedSeq(object sender, DoWorkEventArgs e)
        {
            #region Write Sequential speed
            var sw = new Stopwatch();
            double passSpeed = 0, maxSpeed = 0;
            int testedBlocks = 0;
            bool bError = false;
            try
            {
                // File.Create truncates the file left by the read tests. After the warm-up, the
                // timed passes overwrite existing blocks instead of growing the file.
                var fs = File.Create(BenchmarkData.Test_File, BUFFER_SIZE, FileOptions.WriteThrough | FILE_FLAG_NO_BUFFERING);
                try
                {
                    byte[] aux_buffer = new byte[BUFFER_SIZE];
                    int target_blocks = 1000;

                    Dispatcher.Invoke(new Action(() => { label_write_speed_seq_value.Content = "preparing test..."; }));

                    // The untimed pass also restores the full 1000 MiB length, which WriteSpeed4K
                    // relies on when it opens the file with FileMode.Open.
                    for (int i = 0; i < target_blocks; i++)
                    {
                        if (benchmark_worker.CancellationPending)
                        {
                            Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                            e.Cancel = true;
                            return false;
                        }

                        fs.Write(aux_buffer, 0, BUFFER_SIZE);
                        BenchmarkData.BenchmarkActualBytes += BUFFER_SIZE;
                    }

                    // Each timed pass writes over the same region, starting from offset 0.
                    fs.Seek(0, SeekOrigin.Begin);

                    Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));
                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_write_speed_seq_value.Content = "performing test...";
                        progressbar_write.IsIndeterminate = true;
                    }));
                    for (int i = 0; i < (BenchmarkData.Intensive ? INTENSIVE_MULTIPLE : 1); i++)
                    {
                        testedBlocks = 0;

                        sw.Restart();
                        for (int j = 0; j < target_blocks; j++)
                        {
                            if (benchmark_worker.CancellationPending)
                            {
                                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                                e.Cancel = true;
                                return false;
                            }

                            fs.Write(aux_buffer, 0, BUFFER_SIZE);
                            BenchmarkData.BenchmarkActualBytes += BUFFER_SIZE;
                            testedBlocks += 1;
                        }
                        sw.Stop();
                        fs.Seek(0, SeekOrigin.Begin);

                        Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));
                        // Uses the same MiB-to-decimal-MB/s conversion as ReadSpeedSeq.
                        passSpeed = testedBlocks * (1024.0 * 1024.0 / 1000.0) / sw.Elapsed.TotalMilliseconds;
                        if (passSpeed > maxSpeed)
                            maxSpeed = passSpeed;
                    }
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: SW-1", "Please report this error to the author"); em.ShowDialog(); }));
                    bError = true;
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: SW-2", "Please report this error to the author"); em.ShowDialog(); }));
                bError = true;
            }

            if (bError)
            {
                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                e.Cancel = true;
                return false;
            }

            maxSpeed = Math.Round(maxSpeed, 2);
            double maxSpeed_mbps = maxSpeed * 8.0;
            string temp_str_MB = string.Format("{0} MB/s", maxSpeed);
            string temp_str_Mb = string.Format("({0} Mb/s)", maxSpeed_mbps);
            this.Dispatcher.Invoke(new Action(() => { label_write_speed_seq_value.Content = temp_str_MB; label_write_speed_seq_mbps_value.Content = temp_str_Mb; }));
            BenchmarkData.Write_MaxSpeed_Seq = maxSpeed;
            // The write bar is not updated here. WriteSpeed4K updates it from this sequential
            // value once the 4K write test ends.
            return true;

            #endregion
        }

        /// <summary>
        /// The last step of the chain. It writes 4096-byte zero blocks at the same 160 spaced
        /// positions the 4K read uses: one untimed warm-up, then one or five timed passes, keeping
        /// the fastest.
        /// </summary>
        private bool WriteSpeed4K(object sender, DoWorkEventArgs e)
        {
            #region Write 4K speed
            var sw = new Stopwatch();
            double passSpeed = 0, maxSpeed = 0;
            int testedBlocks = 0;
            bool bError = false;

            try
            {
                // FileMode.Open needs the file that WriteSpeedSeq just wrote. FileAccess.Write is
                // enough because this test only writes.
                var fs = new FileStream(BenchmarkData.Test_File, FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FILE_FLAG_NO_BUFFERING);
                try
                {
                    byte[] aux_buffer = new byte[4096];
                    int target_blocks = 160;
                    // 6553600 bytes, the same stride as the 4K read test.
                    long target_offset = FILE_SIZE / target_blocks;

                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_write_speed_4k_value.Content = "preparing test...";
                        progressbar_write.IsIndeterminate = false;
                    }));

                    for (int i = 0; i < target_blocks; i++)
                    {
                        if (benchmark_worker.CancellationPending)
                        {
                            Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                            e.Cancel = true;
                            return false;
                        }

                        fs.Write(aux_buffer, 0, 4096);
                        BenchmarkData.BenchmarkActualBytes += 4096;
                        fs.Seek(target_offset, SeekOrigin.Current);
                    }

                    fs.Seek(0, SeekOrigin.Begin);

                    Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));
                    Dispatcher.Invoke(new Action(() =>
                    {
                        label_write_speed_4k_value.Content = "performing test...";
                        progressbar_write.IsIndeterminate = true;
                    }));
                    for (int i = 0; i < (BenchmarkData.Intensive ? INTENSIVE_MULTIPLE : 1); i++)
                    {
                        testedBlocks = 0;

                        sw.Restart();
                        for (int j = 0; j < target_blocks; j++)
                        {
                            if (benchmark_worker.CancellationPending)
                            {
                                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                                e.Cancel = true;
                                return false;
                            }

                            fs.Write(aux_buffer, 0, 4096);
                            BenchmarkData.BenchmarkActualBytes += 4096;
                            fs.Seek(target_offset, SeekOrigin.Current);
                            testedBlocks += 1;
                        }
                        sw.Stop();

                        fs.Seek(0, SeekOrigin.Begin);

                        Dispatcher.Invoke(new Action(() => { UpdateProgressLabel(); }));

                        passSpeed = testedBlocks * 4.096 / sw.Elapsed.TotalMilliseconds;
                        if (passSpeed > maxSpeed)
                            maxSpeed = passSpeed;
                    }
                }
                catch
                {
                    Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: 4KW-1", "Please report this error to the author"); em.ShowDialog(); }));
                    bError = true;
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }
            catch
            {
                Dispatcher.Invoke(new Action(() => { ErrorMessage em = new ErrorMessage("Error", "Error ID: 4KW-2", "Please report this error to the author"); em.ShowDialog(); }));
                bError = true;
            }

            if (bError)
            {
                Dispatcher.Invoke(new Action(() => { ClearBenchmarkResult(); }));
                e.Cancel = true;
                return false;
            }

            maxSpeed = Math.Round(maxSpeed, 2);
            string temp_str_MB = string.Format("{0} MB/s", maxSpeed);
            this.Dispatcher.Invoke(new Action(() => { label_write_speed_4k_value.Content = temp_str_MB; }));
            BenchmarkData.Write_MaxSpeed_4k = maxSpeed;

            // Sets the write bar from the sequential write speed, since this is the last write
            // test.
            this.Dispatcher.Invoke(new Action(() => { UpdateWriteProgressBar(); }));

            return true;
            #endregion
        }


        /// <summary>
        /// Runs on the UI thread. A cancelled flag here covers both a user cancel and a step that
        /// failed, because both set e.Cancel; either way the results are cleared before
        /// EndBenchmark.
        /// </summary>
        private void benchmark_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                ClearBenchmarkResult();
            }
            EndBenchmark();
        }

        /// <summary>
        /// Puts the controls back in the idle state after any outcome. It deletes the test file and
        /// clears bDoBenchmark last, which turns the button back into start.
        /// </summary>
        private void EndBenchmark()
        {
            #region UI changes
            button_start_benchmark.Content = "Start Benchmark";
            button_start_benchmark.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF007ACC");
            label_progress.Visibility = Visibility.Hidden;
            label_progress.Content = "0%";
            #endregion

            BenchmarkData.BenchmarkTotalBytes = 0;
            BenchmarkData.BenchmarkActualBytes = 0;

            // The test file is deleted whether the run finished, was cancelled or failed.
            if (File.Exists(BenchmarkData.Test_File))
                File.Delete(BenchmarkData.Test_File);

            comboBox_drive.IsEnabled = true;
            checkbox_intensive.IsEnabled = true;

            bDoBenchmark = false;
        }

        /// <summary>
        /// Runs on the UI thread, called through Dispatcher.Invoke by the worker after each warm-up
        /// and each timed pass.
        /// </summary>
        private void UpdateProgressLabel()
        {
            // Long integer division, so the percentage rounds down. For example, after file
            // creation in normal mode, 1048576000 × 100 / 5245501440 gives 19.
            int currentProgress = Convert.ToInt32((BenchmarkData.BenchmarkActualBytes * 100) / BenchmarkData.BenchmarkTotalBytes);
            if (currentProgress > 100)
                currentProgress = 100;
            label_progress.Content = currentProgress.ToString() + "%";
        }

        /// <summary>
        /// Maps the sequential write speed onto the bar, with 600 MB/s as full scale. For example,
        /// 450 MB/s gives 450 × 100 / 600 = 75.
        /// </summary>
        private void UpdateWriteProgressBar()
        {
            progressbar_write.IsIndeterminate = false;
            // Any speed above this fills the bar to 100.
            int fullScaleSpeed = 600;
            if (Convert.ToInt32(BenchmarkData.Write_MaxSpeed_Seq) > fullScaleSpeed)
            {
                progressbar_write.Value = 100;
                return;
            }
            // For a value between 0 and 600 the result is 0 to 100. Convert.ToInt32 rounds the
            // double to the nearest whole number instead of truncating it.
            progressbar_write.Value = Convert.ToInt32((BenchmarkData.Write_MaxSpeed_Seq * 100) / fullScaleSpeed);
        }

        /// <summary>
        /// Same mapping as UpdateWriteProgressBar, applied to the sequential read speed.
        /// </summary>
        private void UpdateReadProgressBar()
        {
            progressbar_read.IsIndeterminate = false;
            int fullScaleSpeed = 600;
            // Convert.ToInt32 rounds first, so 600.4 is not above 600 and takes the formula path,
            // where it still gives 100.
            if (Convert.ToInt32(BenchmarkData.Read_MaxSpeed_Seq) > fullScaleSpeed)
            {
                progressbar_read.Value = 100;
                return;
            }
            progressbar_read.Value = Convert.ToInt32((BenchmarkData.Read_MaxSpeed_Seq * 100) / fullScaleSpeed);
        }
        #endregion

        #region Window Events

        #region App buttons
        /// <summary>
        /// Lets the user drag the window by pressing the left button anywhere on it that does not
        /// handle the click itself.
        /// </summary>
        private void Window_SSDBenchmark_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws when the left button is no longer pressed. The empty catch
                    // ignores that case.
                    DragMove();
                }
                catch { }
            }
        }

        /// <summary>
        /// Refused while a benchmark runs. Otherwise it captures the window from the screen,
        /// uploads it, and opens the returned link in the default handler.
        /// </summary>
        private void label_upload_image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (bDoBenchmark)
            {
                ErrorMessage em = new ErrorMessage("Error", "Cancel the benchmark first", "");
                em.ShowDialog();
                return;
            }

            #region Upload image
            // Copies the screen region under the window in screen coordinates, so anything
            // overlapping the window appears in the image. WPF sizes and positions are in
            // device-independent units, so they are scaled to pixels by the display's DPI.
            var dpi = VisualTreeHelper.GetDpi(this);
            // For example, an 800×600 window at 150% scaling is captured as 1200×900 pixels. Left
            // and Top are scaled the same way, so the capture origin matches.
            var captureSize = new System.Drawing.Size((int)(this.ActualWidth * dpi.DpiScaleX), (int)(this.ActualHeight * dpi.DpiScaleY));
            var captureLocation = new System.Drawing.Point((int)(this.Left * dpi.DpiScaleX), (int)(this.Top * dpi.DpiScaleY));
            using (Bitmap bmp = new Bitmap(captureSize.Width, captureSize.Height))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Copies screen pixels into the bitmap, starting from its top-left corner.
                    g.CopyFromScreen(captureLocation, new System.Drawing.Point(0, 0), captureSize);
                    byte[] imageBytes = ImageToByte(bmp);
                    var result = UploadImage(imageBytes);
                     // "FAILED" is the sentinel UploadImage returns when the request or parsing
                     // throws. Any other string is handed to Process.Start as a link.
                     if (result.Equals("FAILED"))
                     {
                         ErrorMessage em = new ErrorMessage("Error", "Error while uploading the image", "Check your internet connection");
                         em.ShowDialog();
                     }
                     else
                       Process.Start(result);
                }
            #endregion
        }

        /// <summary>
        /// Serialises the bitmap to bytes with ImageConverter, so that UploadImage can
        /// base64-encode it.
        /// </summary>
        public static byte[] ImageToByte(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// Posts the image as a base64 form field named "image" to the image host's API. It pulls
        /// the "link" value out of the JSON reply with a regex, and returns "FAILED" when anything
        /// throws.
        /// </summary>
        private string UploadImage(byte[] imageBytes)
        {
            var client = new WebClient();
            // The API identifies the application through this header, made from the prefix and
            // ClientId.
            client.Headers.Add("Authorization", "Client-ID " + ClientId);
            var reqparm = new NameValueCollection();
            try
            {
                reqparm.Add("image", Convert.ToBase64String(imageBytes));
                byte[] responsebytes = client.UploadValues("https://api.imgur.com/3/image", "POST", reqparm);
                string responsebody = Encoding.ASCII.GetString(responsebytes);
                // Non-greedy, so the match stops at the first closing quote after "link":".
                Regex r = new Regex("link\":\"(.*?)\"");
                var match = r.Match(responsebody);
                return match.ToString().Replace("link\":\"", "").Replace("\"", "").Replace("\\/", "/");
            }
            catch
            {
                // Covers network errors, HTTP error status codes (which UploadValues raises as
                // exceptions), and any other failure.
                return "FAILED";
            }
        }

        /// <summary>
        /// Exit is refused while the worker runs, so the app cannot close before EndBenchmark
        /// deletes the test file.
        /// </summary>
        private void label_exit_application_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (bDoBenchmark)
            {
                ErrorMessage em = new ErrorMessage("Error", "Cancel the benchmark first", "");
                em.ShowDialog();
                return;
            }
            Application.Current.Shutdown();
        }

 
        /// <summary>
        /// Opens the project page in the default browser.
        /// </summary>
        private void label_version_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://project.example/");
        }

        private void image_version_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://project.example/");
        }

        #endregion

        #region Other events
        /// <summary>
        /// Updates the size label and the drive model label for the newly selected drive.
        /// </summary>
        private void comboBox_drive_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is -1 after the drive list is cleared during a refresh, when no item
            // exists to read.
            if (comboBox_drive.SelectedIndex >= 0)
            {
                #region Update label benchmark size
                UpdateBenchmarkSizeLabel();
                #endregion

                string driveLetter = ((ComboBoxItem)comboBox_drive.SelectedItem).driveLetter;
                label_drive_model_value.Content = GetModelFromDrive(driveLetter);
            }
        }

        /// <summary>
        /// Shows 1000 MB, or 5000 MB when intensive mode multiplies it by INTENSIVE_MULTIPLE.
        /// </summary>
        private void UpdateBenchmarkSizeLabel()
        {
            long size = 1000;
            label_benchmark_size.Content = string.Format("(test size: {0} MB)", checkbox_intensive.IsChecked == true ? size * INTENSIVE_MULTIPLE : size);
        }

        private void checkbox_intensive_Checked(object sender, RoutedEventArgs e)
        {
            #region Update label benchmark size
            UpdateBenchmarkSizeLabel();
            #endregion
        }

        private void checkbox_intensive_Unchecked(object sender, RoutedEventArgs e)
        {
            #region Update label benchmark size
            UpdateBenchmarkSizeLabel();
            #endregion
        }

        /// <summary>
        /// Rebuilds the drive list, for example after a drive is plugged in. It is blocked during a
        /// run because the running test keeps its own copy of the path.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (bDoBenchmark)
            {
                ErrorMessage em = new ErrorMessage("Error", "You cannot refresh the drives while the benchmark is running", "");
                em.ShowDialog();
                return;
            }
            // Clearing fires SelectionChanged with index -1. MakeComboBox then selects the first
            // entry again.
            comboBox_drive.Items.Clear();
            MakeComboBox();
        }
        #endregion
        #endregion

        /// <summary>
        /// Within MainWindow this nested class hides the WPF ComboBoxItem control, so the casts of
        /// SelectedItem in this file refer to it. It holds the display text, the drive letter
        /// without a trailing backslash, and the size.
        /// </summary>
        private class ComboBoxItem
        {
            public string itemName;
            public string driveLetter;
            public long sizeBytes;
            public int sizeGB;
            public ComboBoxItem(string itemName, string driveLetter, long sizeBytes, int sizeGB)
            {
                this.itemName = itemName;
                this.driveLetter = driveLetter;
                this.sizeBytes = sizeBytes;
                this.sizeGB = sizeGB;
            }
            /// <summary>
            /// The ComboBox shows plain objects by calling ToString, so this text is what the user
            /// sees in the list.
            /// </summary>
            public override string ToString()
            {
                return itemName;
            }
        }

        /// <summary>
        /// Plain holder for the four hardware description strings built by ShowComputerInfo.
        /// </summary>
        private class HWINFO
        {
            public string CPU;
            public string RAM;
            public string MB;
            public string OS;
        }

        /// <summary>
        /// Settings and results of the current run, written on both threads. The UI thread sets the
        /// path, drive and intensive flag before RunWorkerAsync; the worker adds the speeds and
        /// advances BenchmarkActualBytes.
        /// </summary>
        private class Benchmark
        {
            public bool Intensive;
            public string Test_File;
            public string Drive_Letter;
            public int Drive_Space;
            public string Drive_Model;
            public double Write_MaxSpeed_Seq;
            public double Read_MaxSpeed_Seq;
            public double Write_MaxSpeed_4k;
            public double Read_MaxSpeed_4k;
            /// <summary>
            /// Set by DoWork before the first test. UpdateProgressLabel divides by it, and
            /// ClearBenchmarkResult and EndBenchmark reset it to zero.
            /// </summary>
            public long BenchmarkTotalBytes;
            public long BenchmarkActualBytes;
        }
    }
}
