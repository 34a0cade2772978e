/*
 * Runs the presenter application's lifetime. Startup sets up logging, a single-instance mutex,
 * global mouse and keyboard hooks, the scene windows and the tray icon, then routes HID device
 * messages through OnNotifyMessage. The mode and scene fields record whether the main window, the
 * prompt window or a full-screen scene is up. SceneOpen, SceneClose, ShowMain and the tray
 * handlers move between these states, and the hooks and device messages call into them. SpotReset
 * derives the screen geometry and mouse scale that HookMouseMove and DeviceHid use for the
 * simulated pointer. The rest covers installing from a removable drive, shortcuts, self-deletion,
 * updating, and a one-second timer that reports the foreground slide-show program to the device.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using Presenter.Windows;
using Microsoft.Win32;
using RenlaVia.Model;
using RenlaVia.Utils;
using RenlaVia.Device;
using RenlaVia.Hook;
using IWshRuntimeLibrary;

using System.Timers;

namespace Presenter
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application, IDisposable
    {
        #region 定义参数

        /// <summary>
        /// 防止重复启动全局信号量
        /// </summary>
        Mutex mutex;

        /// <summary>
        /// 托盘图标
        /// </summary>
        System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// 系统模式
        /// </summary>
        Mode mode;

        /// <summary>
        /// 当前激活场景
        /// </summary>
        Scene scene;

        /// <summary>
        /// BLE场景刷新回调
        /// </summary>
        public delegate void SceneRefreshCallback(object sender, EventArgs e);
        /// <summary>
        /// Raised only from OnNotifyMessage on SCENE_MOVING, and only while mode is Scene, with the
        /// device's RefreshArg payload as the event argument; with no subscribers the message is
        /// dropped.
        /// </summary>
        public event SceneRefreshCallback SceneRefresh;

        /// <summary>
        /// 全局按键按下回调
        /// </summary>
        internal event KeyboardHook.KeyboardHookCallback KeyDownHook;

        /// <summary>
        /// 全局按键抬起回调
        /// </summary>
        internal event KeyboardHook.KeyboardHookCallback KeyUpHook;

        /// <summary>
        /// 鼠标钩子
        /// </summary>
        MouseHook mouseHook = new MouseHook();

        /// <summary>
        /// 键盘钩子
        /// </summary>
        KeyboardHook keyboardHook = new KeyboardHook();

        /// <summary>
        /// 屏幕缩放系数
        /// </summary>
        double scaleFactor = 1.0;

        /// <summary>
        /// Read from LocalConfig at startup. ShowMain clears it and saves false the first time it
        /// brings up the main window with the device open, so later launches never take that branch
        /// again.
        /// </summary>
        bool firstLaunch;
        /// <summary>
        /// Path of the executable copied into local application data when the program runs from a
        /// removable drive. It is set to empty before ProgramSetup, which fills it in only in that
        /// case, and is used as the target of the desktop and startup shortcuts made there.
        /// </summary>
        string copyFilePath;

        /// <summary>
        /// 主界面窗口
        /// </summary>
        MainWindow winMain;

        /// <summary>
        /// 提示界面窗口
        /// </summary>
        PromptWindow winPrompt;

        /// <summary>
        /// 飞行界面窗口
        /// </summary>
        FlyWindow winFly;

        /// <summary>
        /// 书写界面
        /// </summary>
        InkWindow winInk;

        /// <summary>
        /// 聚光界面窗口
        /// </summary>
        VirtualSpotlight winSpotlight;

        /// <summary>
        /// 放大镜界面窗口
        /// </summary>
        VirtualMagnifier winMagnifier;

        /// <summary>
        /// 激光界面窗口
        /// </summary>
        VirtualLaser winLaser;

        /// <summary>
        /// 静音界面窗口
        /// </summary>
        VirtualSilence winSilence;

        /// <summary>
        /// 墨水界面窗口
        /// </summary>
        VirtualInkmark winInkmark;

        /// <summary>
        /// 白板界面窗口
        /// </summary>
        VirtualWhiteboard winWhiteboard;

        /// <summary>
        /// Hid设备功能特性
        /// </summary>
        RenlaVia.Device.Feature deviceFeature;

        /// <summary>
        /// 初始化结束
        /// </summary>
        bool isInited;

        /// <summary>
        /// The last mouse hook point, and the pointer filter's units per screen pixel as the last
        /// SpotReset set them: the simulated device's pointer moves by the mouse's steps in those
        /// units, so it follows the mouse at any display scaling.
        /// </summary>
        MouseHook.POINT lastMousePoint;
        /// <summary>
        /// SpotReset sets this to the DPI factor times GetTransformFactor, and SpotResetUniform
        /// sets it to 1. Example: at 144 DPI with one screen, 96 / 144 × 1 gives about 0.667, so a
        /// 30-pixel mouse step moves the simulated pointer 20 units.
        /// </summary>
        double spotScale = 1;

        #endregion 定义参数

        #region 窗口消息

        /// <summary>
        /// 窗口消息映射
        /// </summary>
        public const int WM_Visible_Wnd = 0x402;

        /// <summary>
        /// The steps run in a fixed order: configuration and logging first, the update command and
        /// single-instance check next, then windows, hooks and the tray, and the device layer and
        /// timer last, after isInited is set.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Called before anything else in startup except the base handler.
            LoadDll.FromResources("*.dll");
            // Code page 0 is then the system's ANSI code page, in which the batch files are written.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Must precede GetFirstLaunch and every later LocalConfig read in this method.
            LocalConfig.Init();
            firstLaunch = LocalConfig.GetFirstLaunch();
            // Replaces the application's resource dictionary before any window below is created.
            Resources = StaticMethods.GetResourceDictionary();
            Console.WriteLine("");

            // The custom Logger listener is added and the default listener removed, and AutoFlush
            // makes every Trace.WriteLine reach the listener immediately rather than on a later
            // flush.
            Trace.Listeners.Add(new Logger());
            Trace.Listeners.Remove("Default");
            Trace.AutoFlush = true;
            // Logs the OS name, service pack and application version and fills OsServer, OsVersion
            // and AppVersion.
            GetSystemInfo(out bool isSupportBLE);

            RenlaVia.Model.LogCollect.Initialize(false);
            // Dispatcher exceptions are routed to UnhandledException, which logs them and marks
            // them handled.
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(UnhandledException);

            // The same LocalApplicationData\<assembly name>\ folder that ProgramSetup copies into
            // and that the self-delete batch file is written to.
            string workdir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\"
                + Assembly.GetExecutingAssembly().GetName().Name + "\\";

            Trace.WriteLine("应用程序: " + appAllPath);
            Trace.WriteLine("工作目录: " + workdir);
            if (!Directory.Exists(workdir))
            {
                Directory.CreateDirectory(workdir);
            }

            // RenderCapability.Tier keeps the rendering tier in its high word, so the shift yields
            // 0, 1 or 2.
            int hwRenderLevel = System.Windows.Media.RenderCapability.Tier >> 16;
            Trace.WriteLine(string.Format("图像加速级别: {0}", hwRenderLevel));

            // The update command needs exactly two arguments with the first equal to "setup" by
            // ordinal comparison. If the copy fails, an error box is shown and startup carries on
            // as a normal launch.
            if (e.Args.Length == 2 && string.CompareOrdinal(e.Args[0], "setup") == 0)
            {
                //在线升级命令格式: presenter.exe setup [目标路径]
                if (ApplicationUpdate(e.Args[1]) == true)
                {
                    // Exits before the single-instance mutex is created below, with exit code 1.
                    Environment.Exit(1);
                }

                System.Windows.MessageBox.Show(StaticMethods.GetResource("UpdaterSetupError"),
                    StaticMethods.GetResource("UpdaterError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //兼容win2008tls1.2
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            //防止重复启动
            Process instance = Process.GetCurrentProcess();
            bool running;
            // The mutex is requested as initially owned; running receives whether this call
            // created it, so false means another instance already holds the name.
            mutex = new Mutex(true, "presenter.renlavia.cn", out running);
            if (running == false)
            {
                Trace.WriteLine(string.Format("应用程序已经开启"));

                //激活已运行的应用
                IntPtr hw = NativeMethods.FindWindow(null, StaticMethods.GetResource("ApplicationName"));
                if (hw != IntPtr.Zero)
                {
                    // Sends WM_Visible_Wnd with wParam 1 to the top-level window whose title
                    // equals the localized application name. If no such window is found, nothing
                    // is sent and the process still exits.
                    NativeMethods.SendMessage(hw, WM_Visible_Wnd, 1, 0);
                }

                // A second instance always ends here with exit code 1, whether or not the first
                // one's window was found.
                Environment.Exit(1);
            }
            // Cleared before ProgramSetup so that the shortcut code sees an empty path unless
            // ProgramSetup records a copy.
            copyFilePath = string.Empty;

            this.ProgramSetup();


            // Show followed by Hide creates the main window's native window while leaving it
            // hidden; ShowMain decides later whether it appears.
            this.winMain = new MainWindow();
            this.winMain.Show();
            this.winMain.Hide();

            this.winFly = new FlyWindow();

            //surface在特殊情况下消息不会被处理
            mouseHook.MouseMove += HookMouseMove;
            // Mouse moves feed the simulated pointer, and a left click can end the Silence scene
            // and closes the QR popup.
            mouseHook.LeftButtonDown += HookMouseLButtonDown;
            mouseHook.Install();

            // Key presses are offered to the device first, then can end a scene, then go to
            // KeyDownHook subscribers.
            keyboardHook.KeyDown += HookKeyDown;
            keyboardHook.KeyUp += HookKeyUp;
            keyboardHook.Install();

            // With explicit shutdown, closing the splash or any other window never ends the
            // process; only Shutdown, as called by the tray Exit item, does.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            //显示启动界面
            SplashWindow splash = new SplashWindow();
            // ShowDialog blocks here until the splash closes, so the windows created below do not
            // exist yet while it is up, and the hook handlers reach them through null checks.
            splash.ShowDialog();

            // Scene and mode are reset to None before the scene windows and tray exist.
            this.scene = Scene.None;
            this.mode = Mode.None;

            this.winPrompt = new PromptWindow();
            // Created hidden; ShowMain shows it when the device is not open.
            this.winPrompt.Hide();

            this.winInk = new InkWindow();

            this.winSpotlight = new VirtualSpotlight();
            // Each virtual scene window is closed right after construction, so none is active
            // until SceneOpen opens one.
            this.winSpotlight.SceneClose();

            this.winMagnifier = new VirtualMagnifier();
            this.winMagnifier.SceneClose();

            this.winLaser = new VirtualLaser();
            this.winLaser.SceneClose();

            this.winSilence = new VirtualSilence();
            this.winSilence.SceneClose();

            this.winInkmark = new VirtualInkmark();
            this.winInkmark.SceneClose();

            this.winWhiteboard = new VirtualWhiteboard();
            this.winWhiteboard.SceneClose();

            //通知区图标
            InitialTray();

            //显示交互界面
            ShowMain();

            // From here on OnNotifyMessage handles device messages instead of ignoring them.
            isInited = true;
            // Removed again in OnExit. Removal with a new delegate works because delegates compare
            // equal when target and method match.
            SystemEvents.DisplaySettingsChanged += new EventHandler(this.OnDisplaySettingsChanged);

            // Applies the saved autostart setting on every launch; when it is on, this also
            // creates the desktop shortcut.
            SetAutoStart(LocalConfig.GetAutoStart());
            DeviceHid.Init();
            // All device notifications enter the application through OnNotifyMessage.
            DeviceHid.NotifyMessage += this.OnNotifyMessage;

            // System.Timers.Timer without a synchronizing object raises Elapsed on a thread-pool
            // thread, so OnActiveWindowMonitor runs off the UI thread once a second.
            timer = new System.Timers.Timer(1 * 1000);//定时器间隔1s
            timer.Elapsed += OnActiveWindowMonitor;//到了时间间隔之后触发的处理事件添加
            timer.Enabled = true;
        }

        /// <summary>
        /// Runs when Shutdown is called. It detaches the display handler, shuts down log collection
        /// and exits the device layer before the base handler.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            SystemEvents.DisplaySettingsChanged -= new EventHandler(this.OnDisplaySettingsChanged);
            RenlaVia.Model.LogCollect.Shutdown();
            DeviceHid.Exit();


            base.OnExit(e);
        }

        /// <summary>
        /// Logs the message and a stack trace with file information. Setting Handled keeps the
        /// dispatcher and the process running after any UI-thread exception.
        /// </summary>
        void UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Trace.WriteLine("程序异常: " + e.Exception.Message);
            StackTrace stackTrace = new StackTrace(e.Exception, true);
            Trace.WriteLine("调用堆栈: " + stackTrace.ToString());

            e.Handled = true;
        }

        /// <summary>
        /// An active scene is closed first, then each scene window that exists is told of the
        /// change so it can recompute its own layout.
        /// </summary>
        void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            Trace.WriteLine("显示设置变更");

            if (mode == Mode.Scene)
            {
                Trace.WriteLine("显示设置改变退出场景");
                SceneClose();
            }
            if (this.winSpotlight != null)
            {
                this.winSpotlight.OnDisplaySettingsChanged(sender, e);
            }
            if (this.winMagnifier != null)
            {
                this.winMagnifier.OnDisplaySettingsChanged(sender, e);
            }
            if (this.winLaser != null)
            {
                this.winLaser.OnDisplaySettingsChanged(sender, e);
            }
            if (this.winSilence != null)
            {
                this.winSilence.OnDisplaySettingsChanged(sender, e);
            }
            if (this.winInkmark != null)
            {
                this.winInkmark.OnDisplaySettingsChanged(sender, e);
            }
            if (this.winWhiteboard != null)
            {
                this.winWhiteboard.OnDisplaySettingsChanged(sender, e);
            }
        }

        /// <summary>
        /// Order matters: the device layer sees the key first, then an active scene, then QR
        /// closing and subscribers.
        /// </summary>
        void HookKeyDown(object sender, KeyboardHook.HookEventArgs e)
        {
            // A key the simulated device takes goes no further.
            e.Handled = DeviceHid.EvalKeyDown(e.Key, e.Control);
            // A key the device consumes never closes a scene or reaches KeyDownHook subscribers.
            if (e.Handled)
                return;
            //监测一个健被按下 
            if (mode == Mode.Scene)
            {
                Trace.WriteLine("任意键键退出场景");
                SceneClose();
                // The key that ended the scene is not passed to KeyDownHook subscribers, and
                // e.Handled stays false for it.
                return;
            }
            winInk?.QrCodeClose();

            // Reached only outside a scene for keys the device did not take.
            KeyDownHook?.Invoke(this, e);
            return;
        }

        /// <summary>
        /// Key releases are forwarded unconditionally, without the device check that key presses
        /// get.
        /// </summary>
        void HookKeyUp(object sender, KeyboardHook.HookEventArgs e)
        {
            KeyUpHook?.Invoke(this, e);
        }

        void HookMouseLButtonDown(MouseHook.MSLLHOOKSTRUCT mouseStruct)
        {
            // Only the Silence scene ends on a click; other scenes stay open. The QR popup closes
            // on any left click.
            if (mode == Mode.Scene &&
                (scene == RenlaVia.Device.Scene.Silence))
            {
                Trace.WriteLine("鼠标点击退出场景");
                SceneClose();
            }
            winInk?.QrCodeClose();
        }

        void HookMouseMove(MouseHook.MSLLHOOKSTRUCT mouseStruct)
        {
            // The pointer moves by the mouse's delta times spotScale. Example: from (100,100) to
            // (130,90) with spotScale 0.667 gives (20, -6.67). The first event after start
            // measures from the default point (0,0).
            DeviceHid.EvalSpotMove((mouseStruct.pt.x - lastMousePoint.x) * spotScale, (mouseStruct.pt.y - lastMousePoint.y) * spotScale);
            // Updated on every move, in or out of a scene, so each delta is measured from the
            // previous hook event.
            lastMousePoint = mouseStruct.pt;
        }

        void SaveTopMostApp()
        {

        }

        void RestoreTopMostApp()
        {

        }
        /// <summary>
        /// 场景初始化
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        Scene SceneOpen(Scene s, SceneArg arg)
        {
            // Recomputed on every call as 96 divided by the screen's horizontal DPI; at 120 DPI
            // this is 0.8.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                scaleFactor = (double)96.0 / (double)graphics.DpiX;
            }



            // Reopening the scene that is already active returns at once without resetting the
            // pointer or reapplying arg. The same scene opened while mode is not Scene goes
            // through the full path.
            if (mode == Mode.Scene && s == scene)
                return scene;

            //关闭主界面
            HideMain();
            mode = Mode.Scene;
            scene = s;

            // The chosen scene is persisted as its numeric value.
            LocalConfig.LastScene = (uint)s;
            // Screen geometry and the mouse scale are recomputed on every scene change, so display
            // changes since the last scene take effect.
            SpotReset();
            //激活场景
            switch (s)
            {
                case Scene.Laser:
                    this.winSpotlight.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winWhiteboard.SceneClose();
                    this.winSilence.SceneClose();

                    this.winLaser.SceneOpen();
                    break;
                case Scene.Spotlight:
                    this.winLaser.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winWhiteboard.SceneClose();
                    this.winSilence.SceneClose();

                    this.winSpotlight.SceneOpen();
                    break;
                case Scene.Magnifier:
                    this.winLaser.SceneClose();
                    this.winSpotlight.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winWhiteboard.SceneClose();
                    this.winSilence.SceneClose();

                    this.winMagnifier.SceneOpen();
                    break;
                case Scene.Inkmark:
                    this.winLaser.SceneClose();
                    this.winSpotlight.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winWhiteboard.SceneClose();
                    this.winSilence.SceneClose();

                    this.winInkmark.SceneOpen();
                    break;
                case Scene.Whiteboard:
                    this.winLaser.SceneClose();
                    this.winSpotlight.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winSilence.SceneClose();

                    this.winWhiteboard.SceneOpen();
                    break;
                case Scene.Silence:
                    this.winLaser.SceneClose();
                    this.winSpotlight.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winWhiteboard.SceneClose();

                    this.winSilence.SceneOpen(arg);
                    break;
                // Any other value, such as Scene.None, closes all six windows, yet mode stays
                // Scene.
                default:
                    this.winLaser.SceneClose();
                    this.winSpotlight.SceneClose();
                    this.winMagnifier.SceneClose();
                    this.winInkmark.SceneClose();
                    this.winWhiteboard.SceneClose();
                    this.winSilence.SceneClose();
                    break;
            }

            if (this.winMain != null)
            {
                // The main window is told of every newly opened scene.
                this.winMain.SceneOpen(s);
            }
            return scene;
        }

        /// <summary>
        /// When no scene is active, only the ink window's QR popup is closed and the device is not
        /// notified.
        /// </summary>
        public void SceneClose( )
        {
            if (mode != Mode.Scene)
            {
                //按键关闭
                winInk?.QrCodeClose();
                return;
            }
            // All six windows are closed whichever scene was active.
            winSpotlight.SceneClose();
            winMagnifier.SceneClose();
            winLaser.SceneClose();
            winSilence.SceneClose();
            winInkmark.SceneClose();
            winWhiteboard.SceneClose();

            mode = Mode.None;

            //恢复之前置顶应用
            RestoreTopMostApp();

            // The scene field keeps the closed scene's value, and the device is told which scene
            // ended.
            DeviceHid.AppSceneClose(scene);
        }

        void SceneStart(Scene s)
        {
            // A start without an open scene opens it first with a null argument.
            if (mode != Mode.Scene)
            {
                //场景还未开始，先初始化场景
                SceneOpen(s, null);
            }

            //通知绘图开始
            winInkmark.SceneDrawStart();
            winWhiteboard.SceneDrawStart();
        }

        /// <summary>
        /// 点击清屏。由Hid触发。
        /// </summary>
        void SceneClear()
        {
            // Both drawing windows are cleared whichever scene is active.
            winInkmark.SceneClear();
            winWhiteboard.SceneClear();
        }

        void ShowMain()
        {
            // The mode is captured before SceneClose, which resets it to None when a scene was
            // active.
            Mode last_mode = mode;
            SceneClose();

            //窗口提升为活动窗口
            bool readyOpen = DeviceHid.IsDeviceOpen();
            bool dongle = DeviceHid.IsDeviceInsert();

            // The tray is refreshed on every call, including the startup call that shows nothing.
            TrayUpdate(readyOpen, dongle);
            // With a previous mode of None nothing is shown. Tray clicks and Reopen set Config
            // first, so they always reach the branches below.
            if (last_mode != Mode.None)
            {
                // Device open gives the main window and Config mode. Otherwise the prompt window
                // is shown and mode becomes Prompt, which DEV_CONNECT later checks to switch to
                // the main window.
                if (readyOpen == true)
                {

                    //激光笔插入
                    this.winPrompt.Hide();
                    this.winMain.Show();
                    this.winMain.WindowState = WindowState.Normal;
                    // Dispatcher.Invoke runs Activate synchronously on the UI thread, running it
                    // inline when already there.
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        this.winMain.Activate();
                    }));

                    mode = Mode.Config;

                    //软件第一次启动
                    if (firstLaunch)
                    {
                        // Cleared and saved only once the main window has actually been shown with
                        // the device open.
                        firstLaunch = false;
                        LocalConfig.SetFirstLaunch(firstLaunch);
                        Trace.WriteLine("应用程序第一次加载");
                    }
                }
                else
                {
                    this.winMain.Hide();
                    this.winPrompt.UpdatePrompt(null);
                    this.winPrompt.Show();
                    this.Dispatcher.Invoke(new System.Action(() =>
                    {
                        this.winPrompt.Activate();
                    }));

                    mode = Mode.Prompt;
                }
            }
        }

        /// <summary>
        /// 隐藏主界面
        /// </summary>
        void HideMain()
        {
            // Both interface windows are hidden and mode becomes None; SceneOpen then sets Scene.
            this.winMain.Hide();
            this.winPrompt.Hide();
            mode = Mode.None;
            return;
        }

        /// <summary>
        /// 更新聚光范围
        /// </summary>
        /// <param name="zoomout"></param>
        void UpdateScale(bool zoomout, Scene scene)
        {
            // Each of the three sizeable scenes has its own persisted factor. Any other scene
            // returns below without change.
            uint factor = 0;
            if (scene == Scene.Spotlight)
            {
                factor = LocalConfig.SpotlightScale;
            }
            else if (scene == Scene.Magnifier)
            {
                factor = LocalConfig.MagnifierScale;
            }
            else if (scene == Scene.Laser)
            {
                factor = LocalConfig.LaserScale;
            }
            else
            {
                return;
            }

            if (zoomout == true)
            {
                // The factor moves in steps of 3 within 0 to 100. Examples: 98 grows to 101 and is
                // capped at 100; 5 shrinks to 2; 2 shrinks to 0 instead of wrapping around as an
                // unsigned value would.
                factor += 3;
                if (factor > 100)
                {
                    factor = 100;
                }
            }
            else
            {
                //下限为最小半径
                if (factor < 3)
                {
                    factor = 0;
                }
                else
                {
                    factor -= 3;
                }
            }

            // The new value is saved before the windows are updated, so it persists even if no
            // scene window uses it.
            if (scene == Scene.Spotlight)
            {
                LocalConfig.SpotlightScale = factor;
            }
            else if (scene == Scene.Magnifier)
            {
                LocalConfig.MagnifierScale = factor;
            }
            else if (scene == Scene.Laser)
            {
                LocalConfig.LaserScale = factor;
            }

            // The main window and the matching scene window both receive the new factor.
            switch (scene)
            {
                case Scene.Spotlight:
                    winMain.UpdateScale(scene, factor);
                    this.winSpotlight.UpdateScale(factor);
                    break;
                case Scene.Magnifier:
                    winMain.UpdateScale(scene, factor);
                    this.winMagnifier.UpdateScale(factor);
                    break;
                case Scene.Laser:
                    winMain.UpdateScale(scene, factor);
                    this.winLaser.UpdateScale(factor);
                    break;
            }
        }

        /// <summary>
        /// 定时提醒到达
        /// </summary>
        void UpdateAlarm()
        {
            // Only a one-shot timer is switched off when the alarm fires, and the main window then
            // reloads its configuration; other timer modes stay enabled.
            if (LocalConfig.GetTimerMode() == TimerSettings.ModeOnce)
            {
                LocalConfig.SetTimerEnable(false);
                winMain?.Reconfiguration(true);
            }
        }

        /// <summary>
        /// Hid设备通知信息
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="msg"></param>
        /// <param name="param"></param>
        internal void OnNotifyMessage(HidDeviceType dev, HidMessage msg, object param)
        {
            // Messages are dropped until OnStartup has created all windows and the tray.
            if (!isInited)
            {
                return;
            }

            // One case per HID message. Messages not listed fall out of the switch with no action,
            // like the explicit list at the end.
            switch (msg)
            {
                case HidMessage.SCENE_MOVING:
                    {
                        // Scene movement is forwarded only while a scene is active.
                        if (mode == Mode.Scene && this.SceneRefresh != null)
                        {
                            this.SceneRefresh(this, (RefreshArg)param);
                        }
                        break;
                    }
                case HidMessage.SCENE_OPEN:
                    {
                        // Silence goes through ShowSilence so it opens with both the timer and QR
                        // items. Other scenes get empty arguments.
                        if ((Scene)param == Scene.Silence)
                        {
                            ShowSilence();
                        }
                        else
                        {
                            // Scenes opened by the device get an empty SceneArg rather than null.
                            SceneOpen((Scene)param, new SceneArg());
                        }
                        break;
                    }
                case HidMessage.SCENE_CLOSE:
                    {
                        SceneClose();
                        break;
                    }
                case HidMessage.SCENE_START:
                    {
                        SceneStart((Scene)param);
                        break;
                    }
                case HidMessage.SCENE_CLEAR:
                    {
                        SceneClear();
                        break;
                    }
                case HidMessage.ALARM:
                    {
                        UpdateAlarm();
                        break;
                    }
                case HidMessage.DEV_CONNECT:
                    {
                        // Clearing the slide-show state makes the next timer tick resend the
                        // foreground program's code to the device, because SliderAppCode no longer
                        // matches.
                        SlideShowing = false;
                        SliderAppCode = "";
                        // Only the prompt window gives way to the main window on connect; ShowMain
                        // sees Prompt as the previous mode and takes the device-open branch.
                        if (mode == Mode.Prompt)
                        {
                            ShowMain();
                        }

                        // Connected icon with anti-loss disabled.
                        TrayUpdate(true, true);
                        winMain.AntiLossEnable(false);
                        break;
                    }
                case HidMessage.DEV_DISCONNECT:
                    {
                        // With the main window visible, ShowMain re-evaluates which window to
                        // show. An active scene is closed instead.
                        if (mode == Mode.Config && winMain.Visibility == Visibility.Visible)
                        {
                            ShowMain();
                        }
                        else if (mode == Mode.Scene)
                        {
                            SceneClose();
                        }

                        // Any open ink application is closed on disconnect.
                        winInk?.AppClose(InnerApp.None);

                        TrayUpdate(false, true);

                        // After a disconnect, anti-loss is enabled and the microphone state is
                        // reset.
                        winMain.AntiLossEnable(true);
                        winMain.MicrophoneInit();
                        break;
                    }
                case HidMessage.DONGLE_PLUG:
                    {
                        // The same as a disconnect, except anti-loss is turned off.
                        if (mode == Mode.Config && winMain.Visibility == Visibility.Visible)
                        {
                            ShowMain();
                        }
                        else if (mode == Mode.Scene)
                        {
                            SceneClose();
                        }

                        winInk?.AppClose(InnerApp.None);

                        TrayUpdate(false, true);

                        winMain.AntiLossEnable(false);
                        break;
                    }
                case HidMessage.DONGLE_UNPLUG:
                    {
                        // Clearing the stored feature makes the APP_* messages below return early
                        // until a new DEV_FEATURE arrives.
                        deviceFeature = null;
                        // No dongle: the unplugged icon with the no-dongle text.
                        TrayUpdate(false, false);
                        break;
                    }
                case HidMessage.POWER_LOW:
                    {
                        // Low power shows a popup and updates the battery display; the other power
                        // messages update the display only.
                        this.winFly.Popup(FlyWindow.POPUP_POWER_LOW);
                        winMain.BatteryLow();
                        break;
                    }
                case HidMessage.POWER_NORMAL:
                    {
                        winMain.BatteryNormal((uint)param);
                        break;
                    }
                case HidMessage.POWER_CHARGING:
                    {
                        winMain.BatteryCharging((uint)param);
                        break;
                    }
                case HidMessage.POWER_FULL:
                    {
                        winMain.BatteryFull();
                        break;
                    }
                case HidMessage.SCENE_ZOOMIN:
                    {
                        if (mode == Mode.Scene)
                        {
                            // SCENE_ZOOMIN passes true, which raises the factor by 3.
                            UpdateScale(true, scene);
                        }
                        break;
                    }
                case HidMessage.SCENE_ZOOMOUT:
                    {
                        if (mode == Mode.Scene)
                        {
                            UpdateScale(false, scene);
                        }
                        break;
                    }
                case HidMessage.DEV_IDINFO:
                    {
                        // Returning here leaves the method, which has the same effect as break
                        // since nothing follows the switch. The default device's ID is ignored.
                        if (dev == HidDeviceType.Default)
                        {
                            return;
                        }

                        if (winMain != null)
                            winMain.SetDeviceId((string)param);

                        break;
                    }
                case HidMessage.DEV_FIRMWARE:
                    {
                        if (winMain != null)
                            winMain.SetFirmware(dev, (String[])param);

                        break;
                    }
                case HidMessage.DEV_HARDWARE:
                    {
                        if (winMain != null)
                            winMain.SetHardware(dev, (String[])param);

                        break;
                    }
                case HidMessage.DEV_MODEL:
                    {
                        if (winMain != null)
                            winMain.SetModel(dev, (String)param);

                        break;
                    }
                case HidMessage.DEV_DUALMODE_BLE:
                    {
                        if (winMain != null)
                            winMain.SetDualModeBle((bool)param);

                        break;
                    }
                case HidMessage.DEV_VENDER:
                    {
                        if (dev == HidDeviceType.Default)
                        {
                            return;
                        }

                        if (winMain != null)
                            winMain.SetVender((String)param);

                        break;
                    }
                case HidMessage.DEV_FEATURE:
                    {
                        if (dev == HidDeviceType.Default)
                        {
                            return;
                        }


                        // Stored before the windows are updated; it gates all APP_* messages
                        // below.
                        deviceFeature = (RenlaVia.Device.Feature)param;
                        if (winMain != null)
                        {
                            //2020/4/28 ble模块和2.4G模块采用不同的按键值列表. 
                            winMain.Reconfiguration(false);

                            winMain.SetFeature((RenlaVia.Device.Feature)param);
                        }

                        if (winInk != null)
                        {
                            // The ink window receives the same feature object.
                            winInk.SetFeature((RenlaVia.Device.Feature)param);
                        }
                        break;
                    }
                case HidMessage.KEY_MAP:
                    {
                        if (winMain != null)
                            winMain.KeyMapUpdate((RenlaVia.Model.HotKey.HotKey)param);

                        break;
                    }
                case HidMessage.DEV_SCENEMAP:
                    {
                        if (winMain != null)
                            winMain.SceneMapUpdate((byte)param);

                        break;
                    }
                case HidMessage.DEV_SPEED:
                    {
                        if (winMain != null)
                            winMain.SpeedUpdate((byte)param);

                        break;
                    }
                case HidMessage.DEV_MICROPHONE:
                    {
                        if (winMain != null)
                            winMain.MicrophoneUpdate((bool)param);

                        break;
                    }
                case HidMessage.REMOTE_ALIAS:
                    {
                        winMain?.SetAliasName((String)param);

                        break;
                    }
                // Runs the disconnect steps, then the dongle-plug steps, so the net result leaves
                // the tray showing no connection and anti-loss disabled.
                case HidMessage.DEVICE_CHANGE:
                    {

                        Trace.WriteLine("设备切换");
                        if (mode == Mode.Config && winMain.Visibility == Visibility.Visible)
                        {
                            ShowMain();
                        }
                        else if (mode == Mode.Scene)
                        {
                            SceneClose();
                        }

                        winInk?.AppClose(InnerApp.None);

                        TrayUpdate(false, true);

                        winMain
                            .AntiLossEnable(true);
                        winMain.MicrophoneInit();
                        if (mode == Mode.Config && winMain.Visibility == Visibility.Visible)
                        {
                            ShowMain();
                        }
                        else if (mode == Mode.Scene)
                        {
                            SceneClose();
                        }

                        TrayUpdate(false, true);
                        if (winMain != null)
                            winMain.AntiLossEnable(false);

                        break;
                    }
                case HidMessage.DEVICE_REFRESH:
                    {
                        winMain?.DeviceRefresh();
                        break;
                    }
                case HidMessage.APP_OPEN:
                    {
                        // Every APP_* message is ignored until a feature has arrived whose
                        // AppEnable returns true.
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }

                        // The pointer filter gets the screen geometry, as it does when a scene opens.
                        SpotReset();
                        winInk?.AppOpen((InnerApp)param);
                        break;
                    }
                case HidMessage.APP_CLOSE:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }

                        winInk?.AppClose((InnerApp)param);
                        break;
                    }
                case HidMessage.APP_DRAW:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }

                        winInk?.AppDraw((bool)param);
                        break;
                    }
                case HidMessage.APP_CLICK:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }

                        winInk?.AppClick((InnerApp)param);
                        break;
                    }
                case HidMessage.APP_CLEAR:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }
                        winInk?.AppEraseClear((InnerApp)param);
                        break;
                    }
                case HidMessage.APP_RUBBER:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }
                        winInk?.AppEraseRubber((InnerApp)param);
                        break;
                    }
                case HidMessage.APP_INK:
                    {
                        if (deviceFeature == null || !deviceFeature.AppEnable())
                        {
                            return;
                        }
                        winInk?.AppEraseInk((InnerApp)param);
                        break;
                    }
                case HidMessage.DEV_CALIBRATE:
                    {
                        // A null parameter counts as 0. Only 2 and 3 re-enable calibration and
                        // show a result box; other values are ignored.
                        uint value = param == null ? 0 : (uint)param;
                        if (value == 0x02)//标定成功
                        {
                            winMain.CalibrateEnable();
                            MsgWnd.Show(null, "MessageTitleWarning", "CalibrateFinish", MSG_ICON_TYPE.MSG_ICON_OK, MSGBOX_BTN.MSG_BTN_OK);
                        }
                        else if (value == 0x03)//标定失败
                        {
                            winMain.CalibrateEnable();
                            MsgWnd.Show(null, "MessageTitleError", "CalibrateError", MSG_ICON_TYPE.MSG_ICON_ERROR, MSGBOX_BTN.MSG_BTN_OK);
                        }
                        break;
                    }
                case HidMessage.DEV_LASER:
                    {
                        // Bits above the low byte give the wired flag and the low byte gives the
                        // level. Example: 0x0132 gives wired true and level 50; 0x0005 gives wired
                        // false and level 5.
                        bool wire = (((uint)param >> 8) != 0);
                        uint level = (uint)param & 0xFF;
                        if (winMain != null)
                        {
                            winMain.OpticalLaserInit(wire, level);
                        }
                        break;
                    }
                // These messages are received but not acted on here.
                case HidMessage.DEV_ADDRESS:
                case HidMessage.DEV_BOND:
                case HidMessage.DEV_MEMS:
                case HidMessage.DEV_PLATFORM:
                case HidMessage.DEV_UPDATE:
                case HidMessage.DEV_COUNTDOWN:
                case HidMessage.DEV_ADAPT:
                case HidMessage.DEV_RESOLUTION:
                case HidMessage.DEV_QC:
                case HidMessage.DEV_CDROM:
                case HidMessage.POWER_LEVEL:
                case HidMessage.POWER_VOLTAGE:
                case HidMessage.REMOTE_MODEL:
                    {
                        return;
                    }
            }
        }

        internal void RenderItemNotify(string fileName, int action)
        {
            // Forwards to the main window when it exists.
            winMain?.RenderItemNotify(fileName, action);
        }

        /// <summary>
        /// 获取非同比例扩展时的的转换系数
        /// </summary>
        /// <returns></returns>
        double GetTransformFactor()
        {
            //非同比例扩展时累加所有屏幕的分辨率
            List<System.Windows.Rect> rect = new List<System.Windows.Rect>();
            // Only a setup with exactly two screens is examined; any other count gives 1.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                rect.Add(new System.Windows.Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height));
            }

            if (rect.Count != 2)
            {
                return 1.0f;
            }


            // The sums of the widths and heights are compared with the union of both screens to
            // detect a gap between them.
            double width = 0.0f;
            double height = 0.0f;
            System.Windows.Rect windowsize = System.Windows.Rect.Empty;
            foreach (var r in rect)
            {
                width += r.Width;
                height += r.Height;
                windowsize.Union(r);
            }

            var rects = rect.ToArray();
            // The union is wider than the summed widths only when the screens are side by side
            // with a gap. Example: screens of width 1920 at X=0 and X=2400 give a union of 4320
            // against 3840, and the result is 2400 / 1920 = 1.25. Two adjacent 1920-wide screens
            // give 3840 against 3840 and fall to 1.
            if (windowsize.Width > width)//左右排列
            {
                if (rects[0].X < rects[1].X)
                    return (rects[1].X - rects[0].X) / rects[0].Width;
                else
                    return (rects[0].X - rects[1].X) / rects[1].Width;

            }
            else if (windowsize.Height > height)//上下排列
            {
                // The same test vertically, dividing the vertical offset by the upper screen's
                // height.
                if (rects[0].Y < rects[1].Y)
                    return (rects[1].Y - rects[0].Y) / rects[0].Height;
                else
                    return (rects[0].Y - rects[1].Y) / rects[1].Height;
            }
            else
            {
                return 1.0f;
            }
        }

        /// <summary>
        /// 计算均匀拓展时的状态参数
        /// </summary>
        void SpotResetUniform()
        {
            //计算系数
            double factor = 0;

            // DPI factor, for example 96 / 144 ≈ 0.667.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                factor = (double)96.0f / (double)graphics.DpiX;
            }

            // Unlike SpotReset, the cursor position is passed on without scaling.
            NativeMethods.POINT pos;
            NativeMethods.GetCursorPos(out pos);
            System.Windows.Point point = new System.Windows.Point(pos.X, pos.Y);


            List<System.Windows.Rect> rect = new List<System.Windows.Rect>();
            Rect windowsize = System.Windows.Rect.Empty;
            //计算所有屏幕的占用范围，并设置组提示窗体位置。
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                // Screen rectangles are kept in unscaled bounds; the scaled version below is only
                // logged.
                var r = new System.Windows.Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height); /* 绘制坐标系 */

                windowsize.Union(r);

                rect.Add(r);

                var scrsize = new System.Windows.Rect(screen.Bounds.X * factor, screen.Bounds.Y * factor, screen.Bounds.Width * factor, screen.Bounds.Height * factor);
                System.Diagnostics.Trace.WriteLine(string.Format("屏幕：{0} 窗口：{1}", r, scrsize));
            }




            Trace.WriteLine(string.Format("鼠标移动范围: {0} 转换系数: {1} 鼠标位置 {2}", windowsize, factor, point));
            // The rectangles are unscaled, so mouse deltas are passed through unscaled.
            spotScale = 1;

            // The DPI factor is passed as the last argument here, where SpotReset passes the gap
            // factor.
            DeviceHid.SpotReset(windowsize, rect, point, factor);
        }

        /// <summary>
        /// 重新计算各种状态参数
        /// </summary>
        void SpotReset()
        {
            // With more than two screens the uniform path is used; one or two screens use the
            // scaled path below.
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
            if (screens.Count() > 2)//多显示器系统
            {
                //鼠标移动时使用最外的坐标起始位置，同时坐标系与屏幕坐标一致。
                SpotResetUniform();
                return;
            }

            //计算系数
            double factor = 0;

            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                factor = (double)96.0f / (double)graphics.DpiX;
            }
            // Combined with the DPI factor, this gives the mouse scale HookMouseMove applies.
            double widthfactor = GetTransformFactor();
            spotScale = factor * widthfactor;


            NativeMethods.POINT pos;
            NativeMethods.GetCursorPos(out pos);
            // The cursor is converted into the same DPI-scaled coordinates as the rectangles.
            System.Windows.Point point = new System.Windows.Point(factor * pos.X, factor * pos.Y);

            bool found = false;
            List<System.Windows.Rect> rect = new List<System.Windows.Rect>();
            Rect windowsize = System.Windows.Rect.Empty;
            //计算所有屏幕的占用范围，并设置组提示窗体位置。
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                // r stretches only the size by the gap factor, while check keeps the plain scaled
                // bounds for locating the cursor.
                var r = new System.Windows.Rect(screen.Bounds.X * factor, screen.Bounds.Y * factor, screen.Bounds.Width * factor * widthfactor, screen.Bounds.Height * factor * widthfactor); /* 绘制坐标系 */
                var check = new System.Windows.Rect(screen.Bounds.X * factor, screen.Bounds.Y * factor, screen.Bounds.Width * factor, screen.Bounds.Height * factor);
                // Only the first screen containing the cursor adjusts it, by stretching its offset
                // within that screen. Example: factor 1, gap factor 1.25, screen at X=2400 and
                // cursor at 2600 give 2400 + 200 × 1.25 = 2650.
                if (!found && check.Contains(point))
                {
                    point.X = (point.X - check.X) * widthfactor + check.X;
                    point.Y = (point.Y - check.Y) * widthfactor + check.Y;
                    found = true;
                }
                windowsize.Union(r);

                rect.Add(r);

            }

            // The device receives the union of all screens, each screen's rectangle, the cursor
            // and the gap factor.
            DeviceHid.SpotReset(windowsize, rect, point, widthfactor);
        }

        #endregion 窗口消息

        #region taskbar icon

        /// <summary>
        /// Builds the notify icon with the connected image, shows the balloon tip and builds the
        /// context menu. TrayUpdate then sets the icon and text that match the current device
        /// state.
        /// </summary>
        void InitialTray()
        {

            System.Windows.Resources.StreamResourceInfo streams;
            streams = System.Windows.Application.GetResourceStream(new System.Uri("/Resources/Images/PlugIn.ico", System.UriKind.Relative));

            // create the NotifyIcon  
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            { /* mouse tips */

                notifyIcon.Text = StaticMethods.GetResource("ApplicationName");
                notifyIcon.Icon = new System.Drawing.Icon(streams.Stream);
                notifyIcon.Visible = true;
                //气泡提示  
                notifyIcon.BalloonTipText = StaticMethods.GetResource("TrayBalloonTip");
                notifyIcon.ShowBalloonTip(3);
                notifyIcon.MouseClick += TrayClick;
            }
            // Needs notifyIcon to exist, since TrayUpdate reads its current icon and disposes it.
            TrayUpdate(DeviceHid.IsDeviceOpen(), DeviceHid.IsDeviceInsert());

            {/* mouse click menu */
                {
                    System.Windows.Forms.ToolStripMenuItem exitItem = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("TrayExit"));
                    exitItem.Click += new System.EventHandler(this.TrayMenuExitClick);

                    System.Windows.Forms.ToolStripMenuItem openItem = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("TrayOpen"));
                    openItem.Click += new System.EventHandler(this.TrayMenuOpenClick);

                    System.Windows.Forms.ToolStripMenuItem menuOthers = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("MenuOthers"));
                    System.Windows.Forms.ToolStripMenuItem OnlineStore = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("TrayOnlineStore"));

                    System.Windows.Forms.ToolStripMenuItem tmall = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("TrayOnlineStore_Tmall"));
                    tmall.Click += new EventHandler(TrayMenuOpenTmall);

                    System.Windows.Forms.ToolStripMenuItem jd = new System.Windows.Forms.ToolStripMenuItem(StaticMethods.GetResource("TrayOnlineStore_JD"));
                    jd.Click += new EventHandler(TrayMenuOpenJD);

                    OnlineStore.DropDownItems.Add(tmall);
                    OnlineStore.DropDownItems.Add(jd);

                    System.Windows.Forms.ToolStripMenuItem deleteProgramItem = new System.Windows.Forms.ToolStripMenuItem(RenlaVia.Utils.StaticMethods.GetResource("DeleteProgram"));
                    deleteProgramItem.Click += new System.EventHandler(this.DeleteProgramClick);

                    menuOthers.DropDownItems.Add(OnlineStore);
                    menuOthers.DropDownItems.Add(deleteProgramItem);

                    // Top-level menu order: open, the others submenu with the store links and
                    // delete, then exit.
                    System.Windows.Forms.ToolStripItem[] childen = { openItem, menuOthers, exitItem };

                    notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
                    notifyIcon.ContextMenuStrip.Items.AddRange(childen);
                }
            }
        }

        void TrayMenuOpenClick(object sender, System.EventArgs e)
        {
            // A hidden main window is shown before activation; mode Config makes ShowMain take its
            // display branch.
            if (winMain.Visibility == Visibility.Hidden)
            {
                winMain.Show();
            }
            winMain.Activate();
            winMain.Visibility = Visibility.Visible;

            mode = Mode.Config;
            ShowMain();
        }

        void DeleteProgramClick(object sender, System.EventArgs e)
        {
            // Nothing happens unless the user confirms.
            bool? result = MsgWnd.Show(null, "MessageTitleInfo", "InfoSuicide", MSG_ICON_TYPE.MSG_ICON_INFO, MSGBOX_BTN.MSG_BTN_OKCANCEL);
            if (result == true)
            {
                //关闭自启动
                RenlaVia.Utils.LocalConfig.SetAutoStart(false);
                SetAutoStart(false);

                string exePath = Process.GetCurrentProcess().MainModule.FileName;//自身程序路径

                // The batch file sits in the same local application data folder as the working
                // directory.
                string batPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + Assembly.GetExecutingAssembly().GetName().Name + "\\deleteprogram.bat";
                using (FileStream fs = new FileStream(batPath, FileMode.Create))
                {
                    // The batch pauses with ping before running del on the quoted executable path,
                    // giving this process time to exit first.
                    string content = "@echo off\r\nping -n 5 127.1 > nul 2> nul\r\ndel \"";
                    // Code page 0 works here only because the code-pages provider was registered
                    // in OnStartup.
                    var ansi = System.Text.Encoding.GetEncoding(0);
                    Byte[] os = ansi.GetBytes(content);

                    //写入自身应用程序完整路径
                    fs.Write(os, 0, os.Length);
                    // The executable path is written in the same ANSI encoding as the surrounding
                    // text.
                    os = ansi.GetBytes(exePath);
                    fs.Write(os, 0, os.Length);

                    content = "\"\r\n@echo on\r\nexit\r\n"; ;
                    os = ansi.GetBytes(content);
                    fs.Write(os, 0, os.Length);
                    fs.Close();

                    // The batch is started before the process exits below.
                    Process process = new Process();
                    process.StartInfo.WorkingDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + Assembly.GetExecutingAssembly().GetName().Name;
                    process.StartInfo.FileName = batPath;
                    process.StartInfo.Arguments = string.Format("10");  //argument
                    process.Start();
                }

                Environment.Exit(0);//强制退出，否则bat无法删除 程序
            }
        }

        void TrayMenuExitClick(object sender, System.EventArgs e)
        {
            // The icon is disposed and cleared before Shutdown, so Dispose(bool) skips it later.
            notifyIcon.Dispose();
            notifyIcon = null;
            System.Windows.Application.Current.Shutdown();
        }

        void TrayMenuOpenTmall(object sender, System.EventArgs e)
        {
            // UseShellExecute is needed to open a URL with the default browser; the address comes
            // from a resource string.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StaticMethods.GetResource("url_TmallStore")) { UseShellExecute = true });
        }

        void TrayMenuOpenJD(object sender, System.EventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StaticMethods.GetResource("url_JDStore")) { UseShellExecute = true });
        }

        void TrayClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only a left click opens the main window; a right click shows the context menu.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // Same steps as Reopen: mode is set to Config so ShowMain shows the main or prompt
                // window.
                winMain.Activate();
                winMain.Visibility = Visibility.Visible;

                mode = Mode.Config;
                ShowMain();
            }
        }

        /// <summary>
        /// 改变托盘图标
        /// </summary>
        /// <param name="ready">设备已连接</param>
        /// <param name="dongle">接收器已插入</param>
        void TrayUpdate(bool ready, bool dongle)
        {
            // The connected state always shows the plug icon. Otherwise the text tells "no
            // connection" apart from "no dongle" by the dongle flag. The icon reads its stream
            // whole, so the stream and the icon it replaces are released.
            var previousIcon = this.notifyIcon.Icon;
            // Each branch loads its icon from an application resource.
            if (ready)
            {
                System.Windows.Resources.StreamResourceInfo streams;
                streams = System.Windows.Application.GetResourceStream(new System.Uri("/Resources/Images/PlugIn.ico", System.UriKind.Relative));

                using (streams.Stream)
                    this.notifyIcon.Icon = new System.Drawing.Icon(streams.Stream);
                this.notifyIcon.Text = StaticMethods.GetResource("ApplicationName");
            }
            else
            {
                System.Windows.Resources.StreamResourceInfo streams;
                streams = System.Windows.Application.GetResourceStream(new System.Uri("/Resources/Images/UnPlug.ico", System.UriKind.Relative));

                using (streams.Stream)
                    this.notifyIcon.Icon = new System.Drawing.Icon(streams.Stream);
                if (dongle == true)
                {
                    this.notifyIcon.Text = StaticMethods.GetResource("HidNoConnect");
                }
                else
                {
                    this.notifyIcon.Text = StaticMethods.GetResource("HidNoDongle");
                }
            }
            previousIcon?.Dispose();
        }

        #endregion taskbar icon

        #region 安装, 快捷方式, 自启动

        /// <summary>
        /// 判断程序是否运行在可拆卸磁盘中
        /// </summary>
        /// <returns></returns>
        private bool IsProgramOnRemovable()
        {
            // The root, for example "E:\\", matches the Name format of DriveInfo, so an exact
            // string comparison finds the drive.
            string appPath = Path.GetPathRoot(appAllPath);

            //检索可卸载的磁盘
            foreach (var item in DriveInfo.GetDrives())
            {
                //判断是否是U盘
                if (item.DriveType == DriveType.Removable && item.Name == appPath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 程序安装到 AppData\Local
        /// </summary>
        private void ProgramSetup()
        {
            // Nothing is installed when running from a fixed drive, and copyFilePath stays empty.
            if (!IsProgramOnRemovable())
                return;

            try
            {
                // Destination is LocalApplicationData\<assembly name>\<executable file name>.
                string destAppPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToString();
                destAppPath += "\\";
                destAppPath += Assembly.GetExecutingAssembly().GetName().Name;
                if (!System.IO.Directory.Exists(destAppPath))
                {
                    System.IO.Directory.CreateDirectory(destAppPath);
                }

                destAppPath = destAppPath + "\\" + Path.GetFileName(appAllPath);

                //快捷方式名
                string workName = StaticMethods.GetResource("ApplicationName");

                //桌面存在的快捷方式
                string desktop = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                desktop += "\\";

                //快捷方式已经桌面存在和目标文件已经安装则不再执行操作
                if (!System.IO.File.Exists(desktop + workName + ".lnk") || !System.IO.File.Exists(destAppPath))
                {
                    //删除已经存在的快捷方式
                    if (System.IO.File.Exists(desktop + workName + ".lnk"))
                    {
                        System.IO.File.Delete(desktop + workName + ".lnk");
                    }

                    //拷贝文件
                    System.IO.File.Copy(appAllPath, destAppPath, true);
                    Trace.WriteLine(string.Format("复制可执行文件到以下目录: {0}", destAppPath));
                }
                // Set whether or not a copy was made this time. If an exception occurs before this
                // line, copyFilePath stays empty.
                copyFilePath = destAppPath;
            }
            catch (System.Exception ex)
            {
                // Install failures are logged and startup continues.
                Trace.WriteLine(string.Format("安装应用失败: {0}", ex.Message.ToString()));
            }
        }

        /// <summary>
        /// Shortcut name and description both come from localized resources.
        /// </summary>
        private string QuickName
        {
            get
            {
                return StaticMethods.GetResource("ApplicationName");
            }
        }
        private string QuickDescription
        {
            get
            {
                return StaticMethods.GetResource("ApplicationDescription");
            }
        }
        /// <summary>
        /// Startup folder path, with a fallback built from the user name when the system lookup
        /// returns empty.
        /// </summary>
        private string systemStartPath
        {
            get
            {
                //获取启动目录路径
                string profilesPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Startup);

                //由于提权调试器获取失败特殊处理
                if (String.IsNullOrEmpty(profilesPath))
                {
                    profilesPath = "C:\\Users\\" + System.Environment.UserName +
                        "\\AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup";
                }

                return profilesPath;
            }
        }

        /// <summary>
        /// Read on every access from the current process's main module, so it always reflects where
        /// this executable is running.
        /// </summary>
        private string appAllPath
        {
            get
            {

                return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            }
        }

        /// <summary>
        /// 是否创建桌面图标
        /// </summary>
        /// <param name="open"></param>
        /// <returns></returns>
        internal bool CreateDesktopShortcut(bool open)
        {
            string exePath, name, path;

            exePath = appAllPath;

            //桌面不创建
            path = System.IO.Path.GetDirectoryName(exePath);

            name = StaticMethods.GetResource("ApplicationName");
            try
            {
                string desktop = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);//快捷方式所在的目录 
                if (path == desktop)
                    return false;
                desktop += "\\";

                // From a removable drive the shortcut targets the installed copy and its folder;
                // otherwise it targets this executable with the current directory as working
                // directory.
                if (IsProgramOnRemovable())
                {
                    //是否已经创建或删除桌面创建方式
                    if (!System.IO.File.Exists(desktop + name + ".lnk"))
                    {
                        //添加引用 Com 中搜索 Windows Script Host Object Model 
                        WshShell shell = new WshShell();
                        IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(desktop + name + ".lnk");
                        shortcut.TargetPath = copyFilePath;
                        shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(copyFilePath);
                        shortcut.WindowStyle = 1;                                                   //打开窗口的类型
                        shortcut.Description = System.IO.Path.GetFileNameWithoutExtension(copyFilePath);
                        shortcut.IconLocation = copyFilePath; //快捷方式图标文件
                        shortcut.Arguments = "";
                        shortcut.Save();
                    }
                }
                else
                {
                    //是否已经创建或删除桌面创建方式
                    if (!System.IO.File.Exists(desktop + name + ".lnk"))
                    {
                        //添加引用 Com 中搜索 Windows Script Host Object Model 
                        WshShell shell = new WshShell();
                        IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(desktop + name + ".lnk");
                        shortcut.TargetPath = exePath;
                        shortcut.WorkingDirectory = System.Environment.CurrentDirectory;
                        shortcut.WindowStyle = 1;                                                   //打开窗口的类型
                        shortcut.Description = System.IO.Path.GetFileNameWithoutExtension(exePath);
                        shortcut.IconLocation = exePath; //快捷方式图标文件
                        shortcut.Arguments = "";
                        shortcut.Save();
                    }
                }
                // True whether a shortcut was created or already existed. Any exception in this
                // block returns false.
                return true;
            }
            catch (System.Exception)
            {

            }
            return false;
        }


        /// <summary>
        /// 获取桌面路径
        /// </summary>
        private string desktopPath
        {
            get
            {
                // DesktopDirectory is the physical desktop folder.
                return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }
        /// <summary>
        /// 设置开机自启动(总开关)
        /// </summary>
        /// <param name="onOff">true开启自启动,false关闭自启动</param>
        /// <returns>true操作成功，false操作异常</returns>
        internal bool SetAutoStart(bool onOff = true)
        {
            // Any exception in either branch is logged and returns false.
            try
            {
                if (onOff)
                {
                    string profilesPath = systemStartPath;
                    // The startup folder is created first so that GetQuickFromFolder can list it.
                    if (!System.IO.Directory.Exists(profilesPath))
                    {
                        System.IO.Directory.CreateDirectory(profilesPath);
                    }

                    // Matches are shortcuts whose target equals this executable's path. When there
                    // are two or more, the first is kept and the rest deleted; when there are
                    // none, one is created.
                    List<string> Files = GetQuickFromFolder(systemStartPath, appAllPath);
                    //删除多余的快捷方式
                    if (Files.Count >= 2)
                    {
                        for (int i = 1; i < Files.Count; i++)
                        {
                            DeleteFile(Files[i]);
                        }
                    }
                    else if (Files.Count < 1)
                    {
                        // From a removable drive the shortcut created targets the copy. Saving
                        // under the same QuickName file path replaces any earlier shortcut of that
                        // name.
                        if (!IsProgramOnRemovable())
                        {
                            //创建快捷方式
                            CreateShortcut(systemStartPath, QuickName, appAllPath, QuickDescription);
                        }
                        else
                        {
                            //创建快捷方式
                            CreateShortcut(systemStartPath, QuickName, copyFilePath, QuickDescription);
                        }
                    }

                    // The desktop shortcut is also made whenever autostart is turned on.
                    CreateDesktopShortcut(true);
                }
                else
                {
                    //路径不为空时删除文件(删除快捷方式)
                    // From a removable drive the startup shortcut targets the copied file.
                    List<string> Files = GetQuickFromFolder(systemStartPath, IsProgramOnRemovable() ? copyFilePath : appAllPath);
                    if (Files.Count > 0)
                    {
                        // Every matching shortcut is deleted. If the startup folder is missing,
                        // GetFiles throws and this returns false.
                        for (int i = 0; i < Files.Count; i++)
                        {
                            DeleteFile(Files[i]);
                        }
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(string.Format("设置自启动异常:{0}", ex.Message.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Creates or overwrites directoryName.lnk for targetPath, using the target's folder as
        /// working directory and the target itself as icon unless iconLocation is given. Returns
        /// false on any exception.
        /// </summary>
        private bool CreateShortcut(string directory, string shortcutName, string targetPath, string description = null, string iconLocation = null)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                string shortcutPath = Path.Combine(directory, string.Format(@"{0}.lnk", shortcutName));
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath; //指向目标指向文件路径
                shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(targetPath);
                shortcut.WindowStyle = 1;                                                   //打开窗口的类型
                shortcut.Description = description;
                shortcut.IconLocation = string.IsNullOrWhiteSpace(iconLocation) ? targetPath : iconLocation; //快捷方式图标文件
                shortcut.Save();
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// 获取文件中目标程序快捷方式
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="targetPath"></param>
        /// <returns></returns>
        private List<string> GetQuickFromFolder(string directory, string targetPath)
        {
            List<string> shortcutpath = new List<string>();
            shortcutpath.Clear();

            // Throws when the directory does not exist; callers either create it first or catch
            // the exception.
            string[] shortcuts = System.IO.Directory.GetFiles(directory, "*.lnk");//获取所有的快捷方式

            if (shortcuts == null || shortcuts.Length < 1)
            {
                return shortcutpath;
            }

            for (int i = 0; i < shortcuts.Length; i++)
            {
                // Targets are compared by exact string equality.
                if (GetAppPathFromQuick(shortcuts[i]) == targetPath)
                {
                    shortcutpath.Add(shortcuts[i]);
                }
            }

            return shortcutpath;

        }
        /// <summary>
        /// 获取快捷方式指向的程序
        /// </summary>
        /// <param name="shortcutPath">快捷方式</param>
        /// <returns></returns>
        private string GetAppPathFromQuick(string shortcutPath)
        {

            // Opening an existing shortcut through CreateShortcut loads it, so its TargetPath can
            // be read. A missing file gives an empty string.
            if (System.IO.File.Exists(shortcutPath))
            {
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                return shortcut.TargetPath;
            }
            return "";
        }
        /// <summary>
        /// Directories are deleted recursively; anything else is deleted as a file.
        /// </summary>
        private void DeleteFile(string path)
        {
            //如果是路径则直接删除
            if (System.IO.File.GetAttributes(path) == FileAttributes.Directory)
            {
                System.IO.Directory.Delete(path, true);
            }
            else
            {
                //否则直接删除文件
                System.IO.File.Delete(path);
            }
        }
        /// <summary>
        /// 创建桌面快捷方式
        /// </summary>
        /// <param name="desktopPath"></param>
        /// <param name="quickName"></param>
        /// <param name="appPath"></param>
        internal void CreateDesktopQuick(string desktopPath = "", string quickName = "", string appPath = "")
        {
            // A shortcut is created only when none in desktopPath already targets appPath.
            List<string> Files = GetQuickFromFolder(desktopPath, appPath);
            if (Files.Count < 1)
            {
                //创建快捷方式
                CreateShortcut(desktopPath, quickName, appPath, "软件描述");
            }
        }

        /// <summary>
        /// 获取操作系统信息
        /// </summary>
        void GetSystemInfo(out bool isSupportBLE)
        {
            OsServer = false;
            string name = RenlaVia.Model.OsVersion.GetVersion(out isSupportBLE);
            // The OS counts as a server edition when "Server" appears after the first character of
            // its name, as in "Windows Server".
            if (!String.IsNullOrEmpty(name) && name.IndexOf("Server") > 0)
            {
                OsServer = true;
            }
            string sp = RenlaVia.Model.OsVersion.GetServicePack();
            if (!String.IsNullOrEmpty(sp))
            {
                // The service pack, if any, is appended before logging.
                name = name + " with " + sp;
            }
            if (OsServer)
            {
                Trace.WriteLine("Windows服务版: " + name);
            }
            else
            {
                Trace.WriteLine("Windows个人版: " + name);
            }

            this.OsVersion = name;

            string version;
            // If the resource assembly's version cannot be read, the executing assembly's major
            // and minor numbers are used.
            try
            {
                version = "应用版本：" + System.Windows.Application.ResourceAssembly.GetName().Version.ToString();
            }
            catch
            {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                version = "应用版本：" + ver.Major.ToString() + "." + ver.Minor.ToString();
            }
            Trace.WriteLine(version);
            this.AppVersion = version;
        }
        #endregion 安装, 快捷方式, 自启动

        #region 聚光, 放大镜界面

        /// <summary>
        /// 获取定时和二维码Timers信息
        /// </summary>
        List<Presenter.Controls.QrTimer> GetQrTimers(bool timer, bool qrcode)
        {
            // Builds the items the Silence scene and the ink window show: a timer item when asked
            // for and the device reports a nonzero alarm time, and one QR item per non-empty,
            // unexpired cloud file when QR display is enabled.
            List<Presenter.Controls.QrTimer> items = new List<Presenter.Controls.QrTimer>();
            if (timer)
            {
                //定时器
                uint seconds = DeviceHid.GetAlarmTime();
                Trace.WriteLine(string.Format("显示定时器, 定时时长: {0}秒", seconds));
                if (seconds > 0)
                {
                    Presenter.Controls.QrTimer item = new Presenter.Controls.QrTimer(false);

                    items.Add(item);
                }
            }

            if (qrcode)
            {
                if (LocalConfig.GetQrShowEnable())
                {
                    //二维码s
                    List<RenlaVia.Model.CloudFile> Files = winMain?.GetQrFiles();
                    // A missing main window or file list adds no QR items.
                    if (Files != null)
                    {
                        foreach (var Qr in Files)
                        {
                            if (!Qr.IsEmpty() && !Qr.IsExpired())
                            {
                                Presenter.Controls.QrTimer item = new Presenter.Controls.QrTimer(true);
                                item.QrCode = Qr.Url;
                                item.Remark = Qr.Remark;
                                item.Password = Qr.Code;
                                item.Logo = Qr.LogoImage;
                                items.Add(item);
                            }
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// 显示定时
        /// </summary>
        internal void ShowTimer()
        {
            // Opens Silence with only the timer item. If Silence is already the active scene,
            // SceneOpen returns early and the new argument is not applied.
            SceneArg arg = new SceneArg();
            arg.QrCodeOnly = false;
            arg.TimerOnly = true;
            arg.QrCodes = GetQrTimers(true, false);

            SceneOpen(Scene.Silence, arg);
        }

        /// <summary>
        /// 显示二维码
        /// </summary>
        internal void ShowQrCode()
        {
            // Opens Silence with only the QR items, under the same early-return rule of SceneOpen.
            if (this.winSilence != null)
            {
                SceneArg arg = new SceneArg();
                arg.QrCodeOnly = true;
                arg.TimerOnly = false;
                arg.QrCodes = GetQrTimers(false, true);
                this.SceneOpen(RenlaVia.Device.Scene.Silence, arg);
            }
        }

        /// <summary>
        /// 静屏场景显示
        /// </summary>
        internal void ShowSilence()
        {
            // The device's Silence request comes here, showing both timer and QR items.
            if (this.winSilence != null)
            {
                SceneArg arg = new SceneArg();
                arg.QrCodeOnly = false;
                arg.TimerOnly = false;
                arg.QrCodes = GetQrTimers(true, true);

                this.SceneOpen(RenlaVia.Device.Scene.Silence, arg);
            }
        }

        /// <summary>
        /// 书写模式显示二维码
        /// </summary>
        internal void ShowQrCodeInWhiteboard()
        {
            // The QR items go to the ink window directly rather than opening a scene.
            if (this.winInk != null)
            {
                SceneArg arg = new SceneArg();
                arg.QrCodeOnly = true;
                arg.TimerOnly = false;
                arg.QrCodes = GetQrTimers(false, true);
                this.winInk.ShowQrCode(arg);
                
            }
        }

        internal void QrSyncDone()
        {
            winMain?.QrSyncDone();
        }

        internal void QrSyncNew()
        {
            winMain?.QrNew();
        }

        /// <summary>
        /// Tells the ink window whether at least one showable QR code exists.
        /// </summary>
        internal void QrCodeRefresh()
        {
            List<Presenter.Controls.QrTimer> items = GetQrTimers(false, true);
            if (items != null && items.Count > 0)
            {
                winInk?.QrCodeRefresh(true);
            }
            else
            {
                winInk?.QrCodeRefresh(false);
            }
        }
        #endregion 聚光, 放大镜界面

        #region 直升固件

        /// <summary>
        /// 自动升级
        /// </summary>
        /// <param name="driveName"></param>
        /// <param name="chipName"></param>
        internal void UpdateDirect(string driveName, string chipName)
        {
            // Forwards the drive and chip names to the main window when it exists.
            if (winMain != null)
            {
                winMain.UpdateDirect(driveName, chipName);
            }
        }
        #endregion

        #region 升级

        /// <summary>
        /// Filled by GetSystemInfo during startup.
        /// </summary>
        bool OsServer = false;
        string AppVersion = "";
        string OsVersion = "";

        /// <summary>
        /// Copies this executable over dest and starts dest. Returns true only if both succeed;
        /// Wait blocks only until Process.Start returns, not until the new process exits.
        /// </summary>
        bool ApplicationUpdate(string dest)
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;//自身程序路径
                if (!System.IO.File.Exists(exePath))
                {
                    return false;
                }

                System.IO.File.Copy(exePath, dest, true);
                Trace.WriteLine(string.Format("应用程序升级完成：{0}", dest));

                //启动另外一个新的进程来启动当前安装目录下的应用
                Task.Factory.StartNew(() =>
                {
                    Process.Start(dest);
                }).Wait();

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("升级异常: {0}", ex.Message.ToString()));
            }

            return false;
        }
        #endregion 升级

        #region 释放

        /// <summary>
        /// Disposes the tray icon and the main window when present and releases the mutex handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Dispose();
                }
                if (winMain != null)
                {
                    winMain.Dispose();
                }
                // The mutex is created in OnStartup before any window, so it exists whenever the
                // windows do.
                mutex.Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion 释放

        #region 进程

        /// <summary>
        /// 停止可能造成冲突的进程
        /// </summary>
        /// <param name="processName"></param>
        internal static void StopSameReceiverProcess(String processName)
        {
            // Kills only the first process whose name contains processName, including this process
            // if it matches. Every exception, such as access denied, is swallowed.
            try
            {
                Process[] procs = Process.GetProcesses();
                for (int i = 0; i < procs.Length; i++)
                {
                    Process proc = procs[i];

                    if (proc.ProcessName.Contains(processName))
                    {
                        proc.Kill();
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as a left tray click: the main window is made visible, mode becomes Config,
        /// and ShowMain picks the main or prompt window.
        /// </summary>
        public void Reopen()
        {
            winMain.Activate();
            winMain.Visibility = Visibility.Visible;

            mode = Mode.Config;
            ShowMain();
        }
        #endregion 进程

        #region timer新模式

        /// <summary>
        /// Created and started at the end of OnStartup.
        /// </summary>
        System.Timers.Timer timer;

        bool SlideShowing = false;//表示当前最上层的程序是否是全屏播放器

        /// <summary>
        /// Empty, "PPT" or "WPS"; cleared on DEV_CONNECT so the next tick resends the code.
        /// </summary>
        string SliderAppCode = "";
        /// <summary>
        /// Called once a second. A title starting with either slide-show prefix sets SlideShowing;
        /// the first title without one afterwards clears it and calls AppSlideQuitShow once.
        /// SliderAppCode changes, and AppSlideName is sent, only when the title matches a program
        /// other than the one recorded, so the device is not told again on every tick.
        /// </summary>
        private string GetActiveWindowTitle()
        {
            /*获取活动窗口*/
            IntPtr handle = NativeMethods.GetForegroundWindow();
            // GetWindowText copies at most 255 characters into this buffer, so longer titles are
            // truncated before the prefix checks.
            StringBuilder strbTitle = new StringBuilder(256);

            // A window with no title, or no foreground window, leaves both fields unchanged.
            if (NativeMethods.GetWindowText(handle, strbTitle, 256) > 0)
            {
                string title = strbTitle.ToString();
                #region process slider app
                if (title.StartsWith("PowerPoint") || title.StartsWith("WPS Presentation Slide Show"))
                {
                    SlideShowing = true;
                }
                else if (SlideShowing)//前台窗口退出
                {
                    SlideShowing = false;
                    //通讯在上一个类型的窗口上, 告诉设备退出这个这个SlideApp
                    DeviceHid.AppSlideQuitShow();
                }
                if (SliderAppCode != "PPT" && (title.StartsWith("PowerPoint") || title.EndsWith("PowerPoint")))
                {
                    SliderAppCode = "PPT";
                    DeviceHid.AppSlideName(SliderAppCode);
                }
                else if (SliderAppCode != "WPS" && (title.StartsWith("WPS Presentation Slide Show") || title.EndsWith("WPS Office")))
                {
                    SliderAppCode = "WPS";
                    DeviceHid.AppSlideName("WPS");
                }

                #endregion

                return strbTitle.ToString();
            }
            else
                return null;
        }

        private void OnActiveWindowMonitor(object sender, ElapsedEventArgs e)
        {
            // Runs on the timer's thread-pool thread; the returned title is not used.
            GetActiveWindowTitle();
        }


        internal void UpdatePrompt(string content)
        {
            // Forwards the text to the prompt window when it exists.
            winPrompt?.UpdatePrompt(content);
        }
        #endregion
    }
}
