/*
 * Runs a hidden tray window for a device interface wrapper, and exits early when no command-line
 * argument is given. The constructor hooks the native window procedure, tags the window with a
 * property named by the first argument, lets two registered messages through the message filter,
 * registers for session notifications, builds an IntfWrapper from the same argument and creates
 * the tray icon with its menu. The hook and the tray menu handlers set bShutdown before calling
 * Shutdown, and Closing reads it to choose between hiding the window and letting it close. Showing
 * the console starts the wrapper's thread, and hiding it stops that thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using MlMonIntfWrapper;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Version = System.Version;

namespace MlMonApp
{
    public partial class MainWindow : Window
    {
        #region P/Invoke

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, so any
        /// process that registers "TaskbarCreated" or "ForceClose" can send these to this window.
        /// </summary>
        private static readonly uint WM_TASKBARCREATED = RegisterWindowMessage("TaskbarCreated");
        private static readonly uint WM_USER_FORCECLOSE = RegisterWindowMessage("ForceClose");
        private static readonly uint MSGFLT_ADD = 1;
        private static readonly int NOTIFY_FOR_THIS_SESSION = 0;
        private static readonly int NOTIFY_FOR_ALL_SESSIONS = 1;
        /// <summary>
        /// The wParam of this message carries one of the WTSMessage codes.
        /// </summary>
        private static readonly uint WM_WTSSESSION_CHANGE = 0x02B1;

        // 获取非重复的消息值全局键
        [DllImport("user32.dll")]
        private static extern uint RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilter(uint msg, uint flags);

        [DllImport("user32.dll")]
        private static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);

        [DllImport("WtsApi32.dll")]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int dwFlags);

        [DllImport("WtsApi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        public static extern int WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Only WTS_SESSION_LOGOFF and WTS_CONSOLE_DISCONNECT are acted on in the hook.
        /// </summary>
        public enum WTSMessage : int
        {
            WTS_CONSOLE_CONNECT = 1,
            WTS_CONSOLE_DISCONNECT = 2,
            WTS_REMOTE_CONNECT = 3,
            WTS_REMOTE_DISCONNECT = 4,
            WTS_SESSION_LOGON = 5,
            WTS_SESSION_LOGOFF = 6,
            WTS_SESSION_LOCK = 7,
            WTS_SESSION_UNLOCK = 8,
            WTS_SESSION_REMOTE_CONTROL = 9,
        }
        #endregion P/invoke

        private System.Windows.Forms.NotifyIcon notifyIcon;
        private IntPtr hWnd;
        /// <summary>
        /// True means a real exit is under way. It must be set before each Shutdown call, or
        /// Closing cancels the close and only hides the window.
        /// </summary>
        private bool bShutdown;
        private IntfWrapper intfWrap;


        public MainWindow()
        {
            InitializeComponent();

            var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
            // EnsureHandle creates the HWND while the window is still hidden, so the hook, SetProp
            // and session registration can use it before the window is ever shown.
            interopHelper.EnsureHandle();
            hWnd = interopHelper.Handle;

            var source = System.Windows.Interop.HwndSource.FromHwnd(interopHelper.Handle);
            source.AddHook(MainWindow_WndProc);

            bShutdown = false;
            // 检查启动参数
            var cmdArgs = Environment.GetCommandLineArgs();
            // Index 0 is the executable path, so a count below 2 means no argument. The Closing
            // handler is not yet attached on this path, so nothing cancels the shutdown.
            if (cmdArgs.Count() < 2)
            {
                bShutdown = true;
                Application.Current.Shutdown();
                return;
            }

            //解决 services 执行app后置顶 和 ForceClose 被 UAC 阻止的问题
            //对发送/收到的消息进行过滤
            SetProp(source.Handle, cmdArgs[1], (IntPtr)0x01);

            // Major version 6 and above get the filter change, which lets both registered ids
            // reach this window through the message filter.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT
                && System.Environment.OSVersion.Version.Major >= 6)
            {
                ChangeWindowMessageFilter(WM_TASKBARCREATED, MSGFLT_ADD);  // add TaskbarCreated
                ChangeWindowMessageFilter(WM_USER_FORCECLOSE, MSGFLT_ADD);  // add ForceClose
            }

            //注册session通知
            if (!WTSRegisterSessionNotification(source.Handle, NOTIFY_FOR_THIS_SESSION))
            {
                // Session registration is required; a failure reports in Chinese and exits before
                // the handlers, wrapper or tray icon exist.
                MessageBox.Show("注册 Session 通知失败");
                bShutdown = true;
                Application.Current.Shutdown();
                return;
            }

            // These handlers are attached only after the early-exit checks, so Closed never runs
            // against a null notifyIcon.
            this.Closing += MainWindow_Closing;
            this.Closed += MainWindow_Closed;

            //隐藏窗体并禁止显示在任务栏
            this.Hide();
            this.ShowInTaskbar = false;

            // Uses the same first argument that named the window property above.
            intfWrap = new IntfWrapper(Environment.GetCommandLineArgs()[1]);
            this.DataContext = intfWrap;
            this.Title = intfWrap.GetDeviceName();

            notifyIcon = new System.Windows.Forms.NotifyIcon();  //建立新的实例
            notifyIcon.Text = intfWrap.GetDeviceName();  //ToolTip
            // The tray icon is taken from the running executable's own associated icon.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);  //托盘图标
            notifyIcon.Visible = true;

            var item1 = new System.Windows.Forms.MenuItem("控制台");
            item1.Click += MainWindow_IconShow;
            var item2 = new System.Windows.Forms.MenuItem("进入固件刷新模式");
            item2.Click += MainWindow_IconReset;
            var item3 = new System.Windows.Forms.MenuItem("退出");
            item3.Click += MainWindow_IconClose;
            notifyIcon.ContextMenu = new ContextMenu(new System.Windows.Forms.MenuItem[] { item1, item2, item3 });

            //模拟量有/无
            if (intfWrap.bAnaOut == 1)
            {
                AnaHp.Visibility = System.Windows.Visibility.Visible;
            }
        }

        // 消息监控
        private IntPtr MainWindow_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_TASKBARCREATED)   // 任务栏重建
            {
                notifyIcon.Visible = true;
            }
            if (msg == WM_USER_FORCECLOSE)   // svc通知强制退出
            {
                bShutdown = true;
                Application.Current.Shutdown();
            }
            if (msg == WM_WTSSESSION_CHANGE)   // 会话改变
            {
                // wParam is narrowed to int before the enum cast.
                WTSMessage wts = (WTSMessage)(int)wParam;
                if (wts == WTSMessage.WTS_SESSION_LOGOFF    // 注销
                    || wts == WTSMessage.WTS_CONSOLE_DISCONNECT)    // 切换用户
                {
                    bShutdown = true;
                    Application.Current.Shutdown();
                }
            }
            // handled is left false and zero is returned, so WPF still processes every message,
            // including these three.
            return IntPtr.Zero;
        }

        // 重写关闭事件为最小化
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Without a pending shutdown, closing the console only hides it, cancels the close and
            // stops the wrapper thread that MainWindow_IconShow started.
            if (bShutdown == false)
            {
                this.Hide();
                this.ShowInTaskbar = false;
                e.Cancel = true;

                intfWrap.ThreadStop();
            }
        }

        /// <summary>
        /// 关闭程序时清除NotifyIcon
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Uses the handle saved in the constructor, since the hook source may already be torn
            // down.
            WTSUnRegisterSessionNotification(hWnd);
            notifyIcon.Icon = null;
        }

        private void MainWindow_IconShow(object sender, EventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Visible;
            this.ShowInTaskbar = true;
            this.Show();
            this.Activate();

            // Each time the console is opened the wrapper thread is started again;
            // MainWindow_Closing stops it on hide.
            intfWrap.ThreadStart();
        }

        private void MainWindow_IconClose(object sender, EventArgs e)
        {
            // The flag is set first so MainWindow_Closing lets the window actually close.
            bShutdown = true;
            Application.Current.Shutdown();
        }

        private void MainWindow_IconReset(object sender, EventArgs e)
        {
            // Backs the menu item for entering firmware refresh mode by calling SetReset on the
            // wrapper.
            intfWrap.SetReset();
        }
    }
}
