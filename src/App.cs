/*
 * Runs a desktop installer that can install, update, add optional components to, or uninstall the
 * application, with a headless mode, an icon generator and an uninstall launcher beside the
 * interactive window. Main reads the command-line switches and either runs one of the
 * non-interactive modes or builds an App, whose handlers move through four states: loading the
 * release, ready to install, installing, and finished. The actual fetching, installing and
 * uninstalling is delegated to Engine, always off the UI thread, with progress marshalled back
 * through Progress. The fields busy, cancellation and closePending tie the buttons and window
 * closing to whichever operation is running, so a close request during work becomes a pause
 * followed by a deferred close.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolreRen
{
    public class App : Application
    {
        /// <summary>
        /// Built from the embedded XAML in Initialize; every control lookup goes through it, so
        /// nothing may call Find before Initialize.
        /// </summary>
        Window window;
        /// <summary>
        /// The loaded release; null until Load succeeds and reset to null when loading fails, which
        /// makes the primary button retry loading instead of installing.
        /// </summary>
        Release release;
        /// <summary>
        /// Set only after every selected part has installed; once non-null, the primary button
        /// launches the program and the secondary button opens its folder.
        /// </summary>
        InstallResult result;
        /// <summary>
        /// Holds a base install that succeeded while a later component failed, so a retry to the
        /// same folder skips reinstalling the base; cleared once everything succeeds.
        /// </summary>
        InstallResult pendingBase;
        /// <summary>
        /// Token for the current load or install; Pause cancels it. It is set to null after an
        /// install finishes.
        /// </summary>
        System.Threading.CancellationTokenSource cancellation;
        /// <summary>
        /// busy guards against re-entry and turns close requests into pauses; closePending records
        /// a close that must happen once the running operation stops.
        /// </summary>
        bool busy, closePending, updateMode, restartAfter, componentOnly, assistantOnly;
        DateTime lastProgress = DateTime.MinValue;
        /// <summary>
        /// All of these come from command-line switches read in Main; localSource, when set, means
        /// installing from a local release, so no download sizes are counted.
        /// </summary>
        string manifest, uninstallTarget, manifestHash, expectedVersion, localSource;
        /// <summary>
        /// Process id to wait for before updating; zero when the switch is absent or not a number,
        /// which skips the wait.
        /// </summary>
        int waitPid;

        /// <summary>
        /// Returns null when no element has that name or it is not of type T, so a missing control
        /// surfaces as a NullReferenceException at the call site.
        /// </summary>
        T Find<T>(string name) where T : class
        {
            return window.FindName(name) as T;
        }
        /// <summary>
        /// These properties look the control up again on every access rather than caching it.
        /// </summary>
        TextBlock Status { get { return Find<TextBlock>("StatusText"); } }
        TextBlock Detail { get { return Find<TextBlock>("DetailText"); } }
        Button Primary { get { return Find<Button>("PrimaryButton"); } }
        Button Secondary { get { return Find<Button>("SecondaryButton"); } }

        /// <summary>
        /// Returns the argument that follows key, or null when key is absent or is the last
        /// argument; for example ["--manifest", "m.json"] gives "m.json", while ["--manifest"]
        /// alone gives null.
        /// </summary>
        static string Option(string[] args, string key)
        {
            int i = Array.IndexOf(args, key);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        /// <summary>
        /// Handles the modes in a fixed order: silent update, icon generation, headless install,
        /// uninstall launcher, and only then the interactive window, so the earlier modes never
        /// reach the single-instance check or the UI.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (Array.IndexOf(args, "--silent-update") >= 0) return SilentUpdate.Run(args);
                if (Array.IndexOf(args, "--make-icon") >= 0)
                {
                    MakeIcon(Option(args, "--make-icon"));
                    return 0;
                }
                if (Array.IndexOf(args, "--headless") >= 0) return Headless(args).GetAwaiter().GetResult();
                string uninstall = Option(args, "--uninstall");
                if (uninstall != null)
                {
                    // Reads the receipt before anything is copied, so an unusable path fails here
                    // and is reported by the catch below instead of starting a worker.
                    Engine.ReadReceipt(Path.GetFullPath(uninstall));
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeNex", "Installer");
                    Directory.CreateDirectory(folder);
                    // The worker runs from a uniquely named copy of this executable in the user's
                    // local application data, so the running process is not the installed
                    // executable it removes.
                    string copy = Path.Combine(folder, "Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, copy);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        copy,
                        "--uninstall-worker \"" + Path.GetFullPath(uninstall) + "\"") { UseShellExecute = true });
                    return 0;
                }
                // A per-session named mutex allows only one interactive installer; first is false
                // when another instance already owns it.
                using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, @"Local\SolreRen", out bool first))
                {
                    if (!first)
                    {
                        MessageBox.Show("音澈安装器已经打开，请在原窗口继续。", "音澈");
                        return 1;
                    }
                    App app = new App();
                    app.manifest = Option(args, "--manifest") ?? Engine.DefaultManifest;
                    app.uninstallTarget = Option(args, "--uninstall-worker");
                    app.updateMode = Array.IndexOf(args, "--update") >= 0;
                    app.restartAfter = Array.IndexOf(args, "--restart") >= 0;
                    app.manifestHash = Option(args, "--manifest-sha256");
                    app.expectedVersion = Option(args, "--expected-version");
                    int.TryParse(Option(args, "--wait-pid"), out app.waitPid);
                    app.localSource = Option(args, "--local-release");
                    app.componentOnly = Array.IndexOf(args, "--components") >= 0;
                    app.assistantOnly = Array.IndexOf(args, "--assistant-only") >= 0;
                    // The two component-only modes exclude each other, because ShowRelease and
                    // PrimaryClick each treat them as a separate single-purpose flow.
                    if (app.componentOnly && app.assistantOnly) throw new IOException("请选择一种补装组件。");
                    if (app.updateMode)
                    {
                        // An update must carry both the manifest hash and the expected version,
                        // which Load passes to Engine.LoadRelease.
                        if (String.IsNullOrEmpty(app.manifestHash) || String.IsNullOrEmpty(app.expectedVersion))
                            throw new IOException("更新缺少校验信息，请从软件内重新发起更新。");
                    }
                    app.Initialize(args);
                    return app.Run();
                }
            }
            catch (Exception error)
            {
                if (Array.IndexOf(args, "--silent-update") >= 0) return 1;
                MessageBox.Show(error.Message, "音澈安装器", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        void Initialize(string[] args)
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Window.xaml")) window = (Window)System.Windows.Markup.XamlReader.Load(stream);
            // Fits the window to the work area: with a 1040-pixel work area MaxHeight becomes 1016
            // and MinHeight 650; with 600 both become 576; MaxHeight never drops below 300.
            window.MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 24);
            window.MinHeight = Math.Min(650, window.MaxHeight);
            window.Height = Math.Min(window.Height, window.MaxHeight);
            MainWindow = window;
            using (Stream icon = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("fenbenex.ico"))
                if (icon != null)
                    window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // An explicit --install-directory wins over the default location.
            Find<TextBox>("LocationBox").Text = Option(args, "--install-directory") ?? Engine.DefaultDirectory();
            Find<Button>("BrowseButton").Click += delegate
            {
                Browse();
            };
            Primary.Click += async delegate { await PrimaryClick(); };
            // Any change to a component checkbox or the location recomputes the size figures,
            // since patches and music reuse depend on what is already installed there.
            Find<CheckBox>("MusicCheck").Checked += delegate
            {
                ShowMusicSize();
            };
            Find<CheckBox>("MusicCheck").Unchecked += delegate
            {
                ShowMusicSize();
            };
            Find<CheckBox>("AssistantCheck").Checked += delegate
            {
                ShowMusicSize();
            };
            Find<CheckBox>("AssistantCheck").Unchecked += delegate
            {
                ShowMusicSize();
            };
            Find<TextBox>("LocationBox").TextChanged += delegate
            {
                ShowMusicSize();
            };
            // The secondary button has three roles: pause while busy, open the installed folder
            // after success, otherwise close.
            Secondary.Click += delegate
            {
                if (busy) Pause();
                else if (result != null) System.Diagnostics.Process.Start("explorer.exe", "\"" + result.directory + "\"");
                else window.Close();
            };
            // Closing while busy is cancelled and turned into a pause; the finally blocks of Load
            // and PrimaryClick close the window once closePending is set and the work has stopped.
            window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                if (busy) { e.Cancel = true; closePending = true; Pause(); }
            };
            window.Loaded += async delegate
            {
                // Uninstall-worker mode skips loading a release and only prepares the uninstall
                // button; the location is shown but locked.
                if (uninstallTarget != null)
                {
                    Find<TextBox>("LocationBox").Text = uninstallTarget;
                    SetEditable(false);
                    window.Title = "音澈 · 卸载";
                    Status.Text = "卸载音澈";
                    Detail.Text = "将移除安装文件和快捷方式，保留你的项目、导出音频及账号设置。";
                    Primary.Content = "卸载音澈";
                    Primary.IsEnabled = true;
                    return;
                }
                string snapshot = Option(args, "--snapshot");
                // Snapshot mode renders the window with a release read from the
                // --snapshot-manifest file into a PNG, then closes without installing; the short
                // delay lets layout and rendering settle before capture.
                if (snapshot != null)
                {
                    release = Engine.Parse<Release>(File.ReadAllText(Option(args, "--snapshot-manifest")));
                    ShowRelease();
                    window.UpdateLayout();
                    await System.Threading.Tasks.Task.Delay(200);
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(
                        (int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(window);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream file = File.Create(snapshot)) encoder.Save(file);
                    window.Close();
                    return;
                }
                await Load();
            };
            window.Show();
        }

        void SetEditable(bool enabled)
        {
            Find<TextBox>("LocationBox").IsEnabled = enabled;
            Find<Button>("BrowseButton").IsEnabled = enabled;
            Find<CheckBox>("DesktopCheck").IsEnabled = enabled;
        }

        void Browse()
        {
            // Starts the dialog at the current location if it exists, else its parent, else the
            // default; any exception from an invalid path just keeps the default.
            string start = Engine.DefaultDirectory();
            try
            {
                string current = Find<TextBox>("LocationBox").Text, parent = Path.GetDirectoryName(current);
                if (Directory.Exists(current)) start = current;
                else if (Directory.Exists(parent)) start = parent;
            }
            catch
            {
            }
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择安装音澈的文件夹（下载缓存也保存在此磁盘）",
                ShowNewFolderButton = true,
                SelectedPath = start
            };
            using (dialog)
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string selected = dialog.SelectedPath;
                    // A non-empty folder that is not an existing install gets a subfolder
                    // appended, so files are never spread into an unrelated folder.
                    if (Directory.GetFileSystemEntries(selected).Length > 0 &&
                        !File.Exists(Path.Combine(selected, Engine.ReceiptName)))
                        selected = Path.Combine(selected, "音澈");
                    // A drive root such as "D:\" trims to "D:", shorter than four characters, so
                    // it also gets a subfolder; "D:\a" is left as chosen.
                    if (selected.TrimEnd('\\').Length < 4) selected = Path.Combine(selected, "音澈");
                    Find<TextBox>("LocationBox").Text = selected;
                }
        }

        /// <summary>
        /// Recomputes download, installed and required-space figures from the checkboxes, the
        /// chosen folder and any patch for the installed version; does nothing before a release is
        /// loaded.
        /// </summary>
        void ShowMusicSize()
        {
            if (release == null) return;
            bool music = Find<CheckBox>("MusicCheck").IsChecked == true;
            string directory = Find<TextBox>("LocationBox").Text;
            bool bundledReady = Engine.CanReuseMusic(release, directory);
            PatchRelease patch = null;
            try
            {
                Receipt receipt = Engine.ReadReceipt(directory);
                // A patch applies only when its fromVersion equals the installed receipt's
                // version and no local release is used; an unreadable receipt or invalid path
                // simply means no patch, and full sizes are shown.
                patch = release.updates == null || localSource != null ? null : System.Linq.Enumerable.FirstOrDefault(release.updates, p => p.fromVersion == receipt.version);
            }
            catch (IOException)
            {
            }
            catch (System.ArgumentException)
            {
            }
            // The delta package is preferred over the full patch package when both exist; no patch
            // means the full release download is counted.
            Package selectedBase = patch == null ? null : (patch.delta ?? patch.package);
            // Component-only modes download nothing for the base app; with a patch, the delta is
            // preferred over the full patch package. A local release downloads nothing.
            long baseDownload = componentOnly || assistantOnly ? 0 : selectedBase == null ? release.downloadBytes : selectedBase.bytes;
            // Music is downloaded only if selected, offered by the release, and not already
            // reusable in the target folder.
            long musicDownload = music && release.aiMusic != null && !bundledReady ? release.aiMusic.downloadBytes : 0;
            bool assistant = Find<CheckBox>("AssistantCheck").IsChecked == true && release.assistant != null;
            long assistantDownload = assistant ? release.assistant.downloadBytes : 0;
            long assistantInstalled = assistant ? release.assistant.installedBytes : 0;
            // Example without a patch: 500 MiB download plus 1200 MiB installed gives a required
            // space of 500 + 1200 + 256 MiB headroom = 1956 MiB.
            long download = localSource == null ? baseDownload + musicDownload + assistantDownload : 0;
            long installed = (componentOnly || assistantOnly ? 0 : release.installedBytes)
                + (music && release.aiMusic != null ? release.aiMusic.installedBytes : 0)
                + assistantInstalled;
            Find<TextBlock>("DownloadSize").Text = Engine.Size(download);
            Find<TextBlock>("InstalledSize").Text = Engine.Size(installed);
            // With a patch the estimate instead adds the unpacked sizes of the patch package and
            // any delta, 64 MiB headroom, and for each downloaded component its installed size
            // plus 256 MiB.
            Find<TextBlock>("RequiredSize").Text = Engine.Size(selectedBase == null
                ? download + installed + (256L << 20)
                : download + patch.package.unpackedBytes + (patch.delta == null ? 0 : patch.delta.unpackedBytes) + (64L << 20) + (musicDownload > 0 ? release.aiMusic.installedBytes + (256L << 20) : 0) + (assistant ? assistantInstalled + (256L << 20) : 0));
            // Patch labels are set when a patch applies but are not reset when it stops applying;
            // ShowRelease restores them when the release is shown again.
            if (selectedBase != null)
            {
                Find<TextBlock>("DownloadLabel").Text = "预计更新补丁";
                Find<TextBlock>("RequiredLabel").Text = "更新临时空间";
                Detail.Text = "另需少量版本校验信息；模型保持原位。原文件异常时会改用程序修复补丁。";
            }
            if (release.aiMusic != null) Find<TextBlock>("MusicSize").Text = bundledReady ? "已安装，可直接复用，无需下载" : (updateMode ? "可选补装，不影响本次更新 · " : "额外下载 ") + Engine.Size(release.aiMusic.downloadBytes) + " · 安装占用 " + Engine.Size(release.aiMusic.installedBytes);
            if (release.assistant != null)
            {
                Find<TextBlock>("AssistantSize").Text = "额外下载最多 " + Engine.Size(release.assistant.downloadBytes) + " · 安装占用 " + Engine.Size(release.assistant.installedBytes);
                // AssistantDirectory is derived from the install location; if that location is
                // invalid the exception becomes a prompt to choose a valid place.
                try { Find<TextBlock>("AssistantLocation").Text = "独立目录：" + Engine.AssistantDirectory(directory); }
                catch { Find<TextBlock>("AssistantLocation").Text = "请先选择有效的音澈安装位置"; }
            }
        }

        /// <summary>
        /// Shows the loaded release with full-install figures and default choices, then lets the
        /// component-only and update modes override texts and checkboxes.
        /// </summary>
        void ShowRelease()
        {
            Find<TextBlock>("DownloadLabel").Text = "下载资源（最多）";
            Find<TextBlock>("DownloadSize").Text = Engine.Size(release.downloadBytes);
            Find<TextBlock>("InstalledSize").Text = Engine.Size(release.installedBytes);
            Find<TextBlock>("RequiredSize").Text = Engine.Size((localSource == null ? release.downloadBytes : 0) + release.installedBytes + (256L << 20));
            Find<TextBlock>("VersionText").Text = "版本 " + release.version;
            Status.Text = "准备就绪，选择位置即可安装";
            Detail.Text = localSource == null ? "下载完成后自动校验并安装。工作台为专业会员权益。" : "已检测到本地完整资源，校验后直接安装。工作台为专业会员权益。";
            Primary.Content = "开始安装  →";
            Primary.IsEnabled = true;
            Find<StackPanel>("MusicOptions").Visibility = release.aiMusic == null ? Visibility.Collapsed : Visibility.Visible;
            if (assistantOnly) Find<StackPanel>("MusicOptions").Visibility = Visibility.Collapsed;
            Find<StackPanel>("AssistantOptions").Visibility = release.assistant == null || componentOnly
                ? Visibility.Collapsed : Visibility.Visible;
            Find<CheckBox>("AssistantCheck").IsChecked = release.assistant != null && !componentOnly;
            // Music starts checked for component-only installs, for fresh installs where the
            // folder has no receipt outside update mode, or when existing music can be reused.
            Find<CheckBox>("MusicCheck").IsChecked = componentOnly || (!updateMode && !File.Exists(Path.Combine(Find<TextBox>("LocationBox").Text, Engine.ReceiptName))) || Engine.CanReuseMusic(release, Find<TextBox>("LocationBox").Text);
            if (release.aiMusic != null)
                Find<TextBlock>("MusicSize").Text = "额外下载 " + Engine.Size(release.aiMusic.downloadBytes) +
                    " · 安装占用 " + Engine.Size(release.aiMusic.installedBytes);
            if (componentOnly)
            {
                Status.Text = "补装 AI 配乐，保留现有软件与工程";
                Primary.Content = "安装 AI 配乐 →";
                Find<CheckBox>("MusicCheck").IsEnabled = false;
            }
            if (assistantOnly)
            {
                Find<CheckBox>("MusicCheck").IsChecked = false;
                Find<CheckBox>("AssistantCheck").IsEnabled = false;
                Status.Text = "补装音澈电音助手";
                Detail.Text = "音澈主软件和个人设置会保留，电音助手使用独立目录。";
                Primary.Content = "安装电音助手 →";
            }
            // Called after the checkboxes are set because the size figures read their state.
            ShowMusicSize();
            if (updateMode)
            {
                window.Title = "音澈 · 更新";
                Find<TextBlock>("InstallTag").Text = "版本更新";
                Find<TextBlock>("LocationLabel").Text = "软件位置";
                Find<TextBlock>("InstalledLabel").Text = "软件占用（保留）";
                Status.Text = "准备就绪，只更新变化部分";
                Primary.Content = "开始更新  →";
                SetEditable(false);
                ShowMusicSize();
            }
        }

        /// <summary>
        /// Fetches the release, remotely or from the local source on a worker thread, while busy so
        /// a close request cancels the fetch.
        /// </summary>
        async System.Threading.Tasks.Task Load()
        {
            busy = true;
            Primary.IsEnabled = false;
            cancellation = new System.Threading.CancellationTokenSource();
            Status.Text = manifest == Engine.DefaultManifest && localSource == null ? "正在获取最新稳定版本…" : "正在连接下载服务器…";
            try
            {
                release = localSource == null ? await Engine.LoadRelease(manifest, cancellation.Token, manifestHash, expectedVersion) : await System.Threading.Tasks.Task.Run(() => Engine.LoadLocalRelease(localSource));
                ShowRelease();
                if (updateMode)
                {
                    string directory = Find<TextBox>("LocationBox").Text;
                    try
                    {
                        Receipt current = Engine.ReadReceipt(directory);
                        // In update mode the desktop option mirrors the existing install: it is
                        // checked when any recorded shortcut lies directly in the desktop folder.
                        Find<CheckBox>("DesktopCheck").IsChecked = (current.shortcuts ?? new System.Collections.Generic.List<string>()).Exists(delegate(string p) { return String.Equals(Path.GetDirectoryName(p), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase); });
                    }
                    catch (IOException)
                    {
                        // A missing or unreadable receipt is tolerated only when a pending patch
                        // exists for the folder; otherwise the error is shown by the catch below.
                        if (!Engine.HasPendingPatch(directory)) throw;
                    }
                    SetEditable(false);
                    window.Title = "音澈 · 更新";
                    Primary.Content = "开始更新  →";
                }
            }
            catch (OperationCanceledException)
            {
                Status.Text = "已取消连接";
                Primary.Content = "重新连接";
                Primary.IsEnabled = true;
            }
            catch (System.Exception error)
            {
                release = null;
                Status.Text = "暂时无法获取安装资源";
                Detail.Text = error.Message;
                Primary.Content = "重新连接";
                Primary.IsEnabled = true;
            }
            finally
            {
                busy = false;
                cancellation.Dispose();
                if (closePending) window.Close();
            }
        }

        /// <summary>
        /// Only requests cancellation; the running operation stops at its next check and its catch
        /// block sets the final texts.
        /// </summary>
        void Pause()
        {
            if (cancellation != null) cancellation.Cancel();
            Secondary.IsEnabled = false;
            Status.Text = "正在安全停止，请稍候…";
            Detail.Text = "已经下载的内容会保留，下次可以继续。";
        }

        /// <summary>
        /// Called from worker threads; updates closer than 120 ms apart are dropped unless they
        /// report 100 percent or carry a download size, so final and size-bearing updates always
        /// get through.
        /// </summary>
        void Progress(ProgressInfo info)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastProgress).TotalMilliseconds < 120 && info.percent < 100 && info.downloadBytes < 0) return;
            lastProgress = now;
            // The UI change is posted to the dispatcher thread, and skipped once a close is
            // pending.
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (closePending) return;
                Status.Text = info.title;
                Detail.Text = info.detail;
                Find<ProgressBar>("ProgressBar").Value = info.percent;
                Find<TextBlock>("PercentText").Text = info.percent.ToString("0") + "%";
                if (info.downloadBytes >= 0)
                {
                    Find<TextBlock>("DownloadLabel").Text = "本次需下载";
                    Find<TextBlock>("DownloadSize").Text = Engine.Size(info.downloadBytes);
                    // Without a reported required space, the estimate is the installed size plus
                    // the download plus 256 MiB.
                    Find<TextBlock>("RequiredSize").Text = Engine.Size(info.requiredSpaceBytes >= 0 ? info.requiredSpaceBytes : release.installedBytes + info.downloadBytes + (256L << 20));
                }
            }));
        }

        /// <summary>
        /// Acts on the current state in order: uninstall, launch after success, reload after a
        /// failed load, otherwise install or update with the chosen options.
        /// </summary>
        async System.Threading.Tasks.Task PrimaryClick()
        {
            string target;
            if (busy) return;
            if (uninstallTarget != null)
            {
                if (MessageBox.Show("确定卸载音澈？你的项目、导出音频和账号设置会保留。", "卸载音澈",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                busy = true;
                Primary.IsEnabled = false;
                Secondary.IsEnabled = false;
                try
                {
                    await System.Threading.Tasks.Task.Run(() => Engine.Uninstall(uninstallTarget));
                    // busy is cleared before closing so the Closing handler does not cancel this
                    // close and turn it into a pause.
                    busy = false;
                    MessageBox.Show("音澈已卸载。", "音澈");
                    window.Close();
                }
                catch (System.Exception error)
                {
                    Status.Text = "卸载未完成";
                    Detail.Text = error.Message;
                    Primary.IsEnabled = true;
                    Secondary.IsEnabled = true;
                }
                finally
                {
                    busy = false;
                    if (closePending) window.Close();
                }
                return;
            }
            if (result != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.executable)
                    {
                        WorkingDirectory = result.directory,
                        UseShellExecute = true
                    });
                    window.Close();
                }
                catch (System.Exception error)
                {
                    Detail.Text = error.Message;
                }
                return;
            }
            if (release == null)
            {
                Secondary.IsEnabled = true;
                await Load();
                return;
            }
            // The choices are read before the controls are disabled, and these values are used for
            // the whole run even if the checkboxes change later.
            target = Find<TextBox>("LocationBox").Text;
            bool music = Find<CheckBox>("MusicCheck").IsChecked == true;
            Find<CheckBox>("MusicCheck").IsEnabled = false;
            bool assistant = Find<CheckBox>("AssistantCheck").IsChecked == true;
            Find<CheckBox>("AssistantCheck").IsEnabled = false;
            bool desktop = Find<CheckBox>("DesktopCheck").IsChecked == true;
            busy = true;
            SetEditable(false);
            Primary.IsEnabled = false;
            Secondary.IsEnabled = true;
            Secondary.Content = updateMode ? "暂停更新" : "暂停安装";
            cancellation = new System.Threading.CancellationTokenSource();
            try
            {
                if (updateMode)
                {
                    Status.Text = "正在等待音澈退出…";
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        // GetProcessById throws ArgumentException when no such process is running,
                        // which counts as already exited; otherwise it polls every 200 ms for up
                        // to two minutes, honouring the pause token.
                        if (waitPid <= 0) return;
                        System.Diagnostics.Process process;
                        try { process = System.Diagnostics.Process.GetProcessById(waitPid); }
                        catch (ArgumentException) { return; }
                        using (process)
                        {
                            DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                            while (!process.HasExited)
                            {
                                cancellation.Token.ThrowIfCancellationRequested();
                                if (DateTime.UtcNow > deadline) throw new IOException("音澈仍在运行，请先关闭软件，再继续更新。");
                                await System.Threading.Tasks.Task.Delay(200, cancellation.Token);
                            }
                        }
                    });
                }
                InstallResult installed;
                // Component-only modes install no base; the launch path comes from the existing
                // receipt, resolved inside the target folder by SafeChild.
                if (componentOnly || assistantOnly)
                {
                    Receipt receipt = Engine.ReadReceipt(target);
                    installed = new InstallResult { directory = target, executable = Engine.SafeChild(target, receipt.launch) };
                }
                else if (pendingBase == null || !String.Equals(pendingBase.directory, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                {
                    installed = await System.Threading.Tasks.Task.Run(() => Engine.Install(release, target, desktop, Progress, cancellation.Token, true, localSource));
                    Engine.RestoreMusicAfterFullInstall(installed);
                    pendingBase = installed;
                }
                else installed = pendingBase;
                // Music and the assistant install one after the other, so the progress display
                // always shows a single step.
                if (music) await System.Threading.Tasks.Task.Run(() => Engine.InstallAIAsync(release, target, Progress, cancellation.Token, localSource));
                AssistantResult assistantResult = null;
                if (assistant) assistantResult = await System.Threading.Tasks.Task.Run(() => Engine.InstallAssistant(release, target, desktop, Progress, cancellation.Token, localSource, true));
                // result is set and pendingBase cleared only after every selected part succeeds.
                result = installed;
                pendingBase = null;
                Status.Text = updateMode ? "更新完成，可以继续创作" : "安装完成，开始你的创作";
                Detail.Text = (result.warning ?? (result.patched
                    ? "已更新 " + result.changedFiles + " 个变化文件，其余模型与文件保持原位。"
                    : "主程序、音频模型与工作台均已安装完成。"));
                if (result.backup != null) Detail.Text += " 旧版本已保留在：" + result.backup;
                if (assistantResult != null) Detail.Text += " 电音助手已独立安装；请先在音澈中登录并开通或确认会员。" + (assistantResult.warning ?? "");
                Primary.Content = "启动音澈  →";
                Secondary.Content = "打开目录";
                // With --restart the new version is launched and closePending makes the finally
                // block close the installer, unless a close was already requested.
                if (restartAfter && !closePending)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.executable)
                    {
                        WorkingDirectory = result.directory,
                        UseShellExecute = true
                    });
                    closePending = true;
                }
            }
            catch (OperationCanceledException)
            {
                Status.Text = "已暂停，可以稍后继续";
                Detail.Text = "下载进度已保存，变化文件已安全停止处理。";
                Primary.Content = updateMode ? "继续更新  →" : "继续安装  →";
                Secondary.Content = "关闭";
                // After a pause the location becomes editable again, except in update mode where
                // it stays fixed to the installed folder.
                SetEditable(!updateMode);
            }
            catch (System.Exception error)
            {
                // A non-null pendingBase means the base succeeded and only the selected components
                // failed, so the texts offer a component retry.
                Status.Text = pendingBase != null ? "音澈已安装，所选组件尚未完成" : updateMode ? "更新未完成" : "安装未完成";
                Detail.Text = error.Message;
                Primary.Content = pendingBase != null ? "重试组件  →" : updateMode ? "重试更新  →" : "重试安装  →";
                Secondary.Content = "关闭";
                SetEditable(!updateMode);
            }
            finally
            {
                busy = false;
                Find<CheckBox>("MusicCheck").IsEnabled = !componentOnly;
                Find<CheckBox>("AssistantCheck").IsEnabled = !assistantOnly;
                Primary.IsEnabled = true;
                Secondary.IsEnabled = true;
                // The token is disposed and set to null, so a later pause while idle does not
                // touch it.
                cancellation.Dispose();
                cancellation = null;
                if (closePending) window.Close();
            }
        }

        /// <summary>
        /// Installs without a window using the same Engine calls, with empty progress callbacks and
        /// no cancellation; the outcome or the full exception text is written as JSON to the --log
        /// path, and the return value is 0 on success and 1 on failure.
        /// </summary>
        static async System.Threading.Tasks.Task<int> Headless(string[] args)
        {
            string logPath = Option(args, "--log");
            try
            {
                Release release;
                string directory = Option(args, "--install-directory");
                // --remove-fixture only uninstalls the given directory and reports success.
                if (Array.IndexOf(args, "--remove-fixture") >= 0)
                {
                    Engine.Uninstall(directory);
                    File.WriteAllText(logPath, "{\"ok\":true,\"uninstalled\":true}");
                    return 0;
                }
                string localSource = Option(args, "--local-release");
                release = localSource != null
                    ? Engine.LoadLocalRelease(localSource)
                    : await Engine.LoadRelease(Option(args, "--manifest") ?? Engine.DefaultManifest, System.Threading.CancellationToken.None, Option(args, "--manifest-sha256"), Option(args, "--expected-version"));
                InstallResult result;
                if (Array.IndexOf(args, "--components") >= 0 || Array.IndexOf(args, "--assistant-only") >= 0)
                {
                    Receipt receipt = Engine.ReadReceipt(directory);
                    result = new InstallResult { directory = directory, executable = Engine.SafeChild(directory, receipt.launch) };
                }
                else
                {
                    result = await Engine.Install(release, directory, false, p => { }, System.Threading.CancellationToken.None,
                        Array.IndexOf(args, "--integrate") >= 0, localSource);
                    Engine.RestoreMusicAfterFullInstall(result);
                }
                // --components implies installing the music component, and --assistant-only
                // implies the assistant, matching the interactive component-only modes.
                if (Array.IndexOf(args, "--with-ai") >= 0 || Array.IndexOf(args, "--components") >= 0)
                    await Engine.InstallAIAsync(release, directory, p => { }, System.Threading.CancellationToken.None, localSource);
                AssistantResult assistantResult = null;
                if (Array.IndexOf(args, "--with-assistant") >= 0 || Array.IndexOf(args, "--assistant-only") >= 0)
                    assistantResult = await Engine.InstallAssistant(release, directory, false, p => { }, System.Threading.CancellationToken.None,
                        localSource, Array.IndexOf(args, "--integrate") >= 0);
                File.WriteAllText(logPath, Engine.Json(new { ok = true, result, assistant = assistantResult }));
                return 0;
            }
            catch (System.Exception error)
            {
                File.WriteAllText(logPath, Engine.Json(new { ok = false, error = error.ToString() }));
                return 1;
            }
        }

        /// <summary>
        /// Writes a single-image icon file in the standard ICO layout holding one 256-pixel PNG
        /// drawn with WPF.
        /// </summary>
        static void MakeIcon(string filename)
        {
            using (FileStream output = File.Create(filename))
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                // ICO header: reserved zero, type 1 for icon, one image.
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)1);
                // Directory entry: width and height 0 mean 256 pixels, no palette, a reserved
                // byte, one colour plane and 32 bits per pixel.
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write((ushort)32);

                // Draws a rounded square filling the 256-pixel canvas, then two filled shapes
                // moved by 33 pixels and scaled 1.9 times; the two pops undo both transforms.
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    context.DrawRoundedRectangle(
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 30, 39)),
                        null,
                        new System.Windows.Rect(0, 0, 256, 256),
                        52,
                        52);
                    context.PushTransform(new System.Windows.Media.TranslateTransform(33, 33));
                    context.PushTransform(new System.Windows.Media.ScaleTransform(1.9, 1.9));
                    context.DrawGeometry(
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 211, 228)),
                        null,
                        System.Windows.Media.Geometry.Parse("M 7,22 C 29,2 47,10 63,30 C 75,44 84,48 96,44 L 96,59 C 77,65 63,54 49,38 C 34,20 23,19 7,34 Z"));
                    context.DrawGeometry(
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 156, 175)),
                        null,
                        System.Windows.Media.Geometry.Parse("M 4,43 C 23,37 38,47 52,63 C 66,80 79,82 94,67 L 94,82 C 75,101 56,92 41,75 C 26,58 17,54 4,59 Z"));
                    context.Pop();
                    context.Pop();
                }
                RenderTargetBitmap bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (MemoryStream png = new MemoryStream())
                {
                    encoder.Save(png);
                    // The entry ends with the PNG byte length and its offset 22, which is the
                    // 6-byte header plus the 16-byte entry, and the PNG data follows directly.
                    writer.Write((int)png.Length);
                    writer.Write(22);
                    writer.Write(png.ToArray());
                }
            }
        }
    }
}
