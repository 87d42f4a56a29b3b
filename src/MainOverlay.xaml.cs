/*
 * Shows live chat, welcome and gift lines in two scrolling panels of a borderless, always-on-top
 * overlay, with a separate title window kept docked just above it. On load it adjusts native
 * window styles, excludes itself from screen capture and sets its position. It then takes messages
 * from one of two sources. If the first command-line argument is "pipe", a named-pipe server
 * passes JSON commands to danmuMessageReceived on the UI thread. Otherwise that argument is parsed
 * as a room id and DanmakuLoader is connected, and its ReceivedDanmaku events feed the same Add
 * methods. Every connect path shares one retry pattern, and a 2-second timer hides the title
 * window while a fullscreen window is in front.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WINAPI;
using static WINAPI.USER32;

namespace GalneZa
{
    /// <summary>
    /// MainOverlay.xaml 的交互逻辑
    /// </summary>
    public partial class MainOverlay : Window
    {
        //名称 宽度 高度
        private const int width = 330;
        /// <summary>
        /// titleHeight is the height of the separate title window placed above the overlay;
        /// giftHeight plus chatHeight gives the overlay height, 180 + 220 = 400.
        /// </summary>
        private const int titleHeight = 50;//标题1
        private const int giftHeight = 180;//礼物
        private const int chatHeight = 220;//弹幕
        private const int subTitleHeight = 36;//标题2

        /// <summary>
        /// One connection object serves the whole window lifetime; reconnects and room changes call
        /// ConnectAsync on this same instance.
        /// </summary>
        private readonly DanmakuLoader danmuConn = new DanmakuLoader();


        /// <summary>
        /// The pipe server listens under this name only in "pipe" mode; a sending process has to
        /// open a client pipe with the same name.
        /// </summary>
        private string pipeName = "privotec_rallaren_danmu";


        /// <summary>
        /// Alpha 230 of 255 makes the title window about 90% opaque.
        /// </summary>
        private SolidColorBrush titleWndBackground = new SolidColorBrush(Color.FromArgb(230, 34, 34, 34));

        /// <summary>
        /// Unlocked backgrounds: the overlay at about 90% opacity (230) and the section headers at
        /// about 80% (204).
        /// </summary>
        private SolidColorBrush overlayBackground = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0));
        private SolidColorBrush subtitleBackground = new SolidColorBrush(Color.FromArgb(204, 0, 0, 0));

        /// <summary>
        /// Locked backgrounds are much fainter, about 30% (77) and 20% (51) opacity, so the content
        /// behind a click-through overlay shows through.
        /// </summary>
        private SolidColorBrush overlayLockBackground = new SolidColorBrush(Color.FromArgb(77, 0, 0, 0));
        private SolidColorBrush subtitleLockBackground = new SolidColorBrush(Color.FromArgb(51, 0, 0, 0));

        /// <summary>
        /// nameForeground colours nicknames and textForeground colours fixed wording and message
        /// text in every Add method.
        /// </summary>
        private SolidColorBrush nameForeground = new SolidColorBrush(Color.FromArgb(255, 255, 172, 131));
        private SolidColorBrush textForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

        /// <summary>
        /// Read by SetWindowAffinity: true means the window is excluded from screen capture, false
        /// means no capture restriction.
        /// </summary>
        private bool affinity = true;
        /// <summary>
        /// Tracks the title window's pin toggle; it starts true to match Topmost being set in the
        /// constructor.
        /// </summary>
        private bool topmost = true;

        /// <summary>
        /// Room id used by every connect attempt, including the automatic reconnect in
        /// danmuConn_Disconnected.
        /// </summary>
        private int roomId;

        /// <summary>
        /// Created up front but shown only from the title window's right-click handler; its OK
        /// button is wired in Window_Loaded.
        /// </summary>
        private RoomIdWnd roomWnd = new RoomIdWnd();

        /// <summary>
        /// Stays null until Window_Loaded creates it, which is why Timer_Tick checks it for null.
        /// </summary>
        private TitleWnd titleWnd;

        /// <summary>
        /// Fires every 2 seconds on this window's dispatcher, so Timer_Tick always runs on the UI
        /// thread.
        /// </summary>
        private readonly DispatcherTimer timer;

        public MainOverlay()
        {
            InitializeComponent();
            Topmost = true;
            // The timer starts here in the constructor, before Loaded, so its first ticks can run
            // before the title window exists.
            timer = new DispatcherTimer(new TimeSpan(0, 0, 2),DispatcherPriority.Normal, new EventHandler(Timer_Tick), this.Dispatcher);
            timer.Start();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            // Reads the extended style, adds the wrapper's MINIMIZEBOX flag and writes it back.
            WINAPI.USER32.ExtendedWindowStyles styles = WINAPI.USER32.GetExtendedWindowStyles(helper.Handle);
            styles |= WINAPI.USER32.ExtendedWindowStyles.MINIMIZEBOX;
            WINAPI.USER32.SetExtendedWindowStyles(helper.Handle, styles);

            // Clearing WS_BORDER and WS_THICKFRAME from the normal window style (GWL_STYLE) stops a
            // frame or resize edge being drawn around the borderless window.
            int style = WINAPI.USER32.GetWindowLong(helper.Handle, WINAPI.USER32.GWL_STYLE);
            style &= ~WINAPI.USER32.WS_BORDER;
            style &= ~WINAPI.USER32.WS_THICKFRAME;
            WINAPI.USER32.SetWindowLong(helper.Handle, WINAPI.USER32.GWL_STYLE, style);

            // Runs here because the native handle exists once the window has loaded.
            SetWindowAffinity();

            // Activation brings the overlay to the foreground through ShowWindow.
            this.Activated += overlay_Activated;
            this.SourceInitialized += (object source, System.EventArgs args) =>
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                WINAPI.USER32.ExtendedWindowStyles extendedStyle = WINAPI.USER32.GetExtendedWindowStyles(hwnd);
                WINAPI.USER32.SetExtendedWindowStyles(hwnd, extendedStyle | WINAPI.USER32.ExtendedWindowStyles.Transparent);
            };
            // Starts with the unlocked-look brushes, as locked starts false and the window is not
            // click-through yet.
            this.Background = overlayBackground;
            this.GiftTitle.Background = subtitleBackground;
            this.ChatTitle.Background = subtitleBackground;
            this.ShowInTaskbar = false;
            this.Topmost = true;
            // Places the overlay 100 px below the work-area top and 410 px left of its right edge;
            // with the 330 px width this leaves an 80 px gap on the right.
            this.Top = SystemParameters.WorkArea.Top + 100;
            this.Left = SystemParameters.WorkArea.Right - 410;
            this.Height = giftHeight + chatHeight;
            this.Width = width;

            // The title window covers the 50 px strip directly above the overlay. As an owned
            // window it stays above its owner and closes with it.
            this.titleWnd = new TitleWnd();
            this.titleWnd.Background = titleWndBackground;
            this.titleWnd.Top = this.Top - titleHeight;
            this.titleWnd.Left = this.Left;
            this.titleWnd.Width = this.ActualWidth;
            this.titleWnd.Height = titleHeight;
            this.titleWnd.Owner = this;
            this.titleWnd.Show();

            // Dragging the title window moves the overlay; the LocationChanged handler then moves
            // the title window to follow.
            this.titleWnd.MouseLeftButtonDown += sb_MouseLeftButtonDown;
            this.titleWnd.CloseBtn.Click += sb_CloseBtnClicked;
            this.titleWnd.TopBtn.Click += sb_TopBtnClicked;
            this.titleWnd.DisplayBtn.Click += sb_DisplayBtnClicked;
            this.titleWnd.MouseRightButtonDown += TitleBar_MouseRightButtonDown;

            roomWnd.OKBtn.Click += OKBtn_Click;

            // These handlers are attached before the first connect, so a later drop triggers
            // danmuConn_Disconnected.
            danmuConn.Disconnected += danmuConn_Disconnected;
            danmuConn.ReceivedDanmaku += danmuConn_ReceivedDanmaku;
            this.SizeChanged += MainOverlay_SizeChanged;
            this.LocationChanged += MainOverlay_LocationChanged;

            // arg[0] is the exe path; with no first argument the pipe check is skipped and the
            // room-id block below reports the missing room id.
            var arg = Environment.GetCommandLineArgs();
            try
            {
                // Pipe mode skips the room-id path entirely. Listening runs on a thread-pool task,
                // and each message is marshalled with Dispatcher.Invoke because the panels may
                // only be changed on the UI thread.
                if (arg.Length > 1 && arg[1] == "pipe")
                {
                    Task.Run(() =>
                    {
                        StartListeningAsync(pipeName, message =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                danmuMessageReceived(message);
                            });
                        });
                    });
                    return;
                }
            }
            catch (Exception) {
                AddLogMsg("建立Pipe出错。");
                return;
            }
            try
            {
                // With no second argument, arg[1] throws and the catch reports a missing room id.
                // A non-numeric value fails the conversion in the same way, while " 123 " trims to
                // 123.
                Console.WriteLine(arg[1]);
                roomId = Convert.ToInt32(arg[1].Trim());
            }
            catch (Exception) {
                AddLogMsg("请传入正确的房间号。");
                return;
            }
            // One attempt is made first. The loop then retries once a second while trytime runs 0
            // to 5, so up to six retries follow. Failure is written to the chat panel only after
            // the last one.
            bool isSuccess = await danmuConn.ConnectAsync(roomId);

            if (!isSuccess && danmuConn.Error != null)
            {
                Console.WriteLine("连接出错：" + danmuConn.Error?.ToString());
            }
            int trytime = 0;
            while (!isSuccess)
            {
                if (trytime>5)
                {
                    break;
                }
                trytime++;
                await Task.Delay(1000);
                isSuccess = await danmuConn.ConnectAsync(roomId);
            }
            if (!isSuccess) {
                AddLogMsg("连接出错：" + danmuConn.Error?.ToString());
            }
        }

        /// <summary>
        /// Expects a JSON object whose "function" field names the command and, for the add
        /// commands, an "arguments" array of objects. For example,
        /// {"function":"addChatMessage","arguments":[{"messageType":"NORMAL","nickname":"a","context":"hi"}]}
        /// adds one chat line. Unknown functions are ignored. A missing field or malformed JSON
        /// throws, and the exception is only written to the console.
        /// </summary>
        private async void danmuMessageReceived(string message)
        {
            Console.WriteLine(message);
            try
            {
                JObject response = JObject.Parse(message);
                string type = response["function"].ToString();
                switch (type)
                {
                    case "showWindow":
                        ShowWindow();
                        break;
                    case "clearGiftMessage":
                        ClearGiftDanmaku();
                        break;
                    case "clearChatMessage":
                        ClearChatDanmaku();
                        break;
                    case "addGiftMessage":
                        // Each element must be a JSON object. A non-object element throws an
                        // invalid cast, the catch ends processing, and the rest of that array is
                        // dropped.
                        foreach (JObject msgObj in response["arguments"])
                        {
                            AddGiftDanmaku(msgObj["nickname"].ToString(), msgObj["toNickname"].ToString(), msgObj["goodsName"].ToString(), msgObj["goodsNum"].ToString());
                        }
                        break;
                    case "addChatMessage":
                        foreach (JObject msgObj in response["arguments"])
                        {
                            // Only USER_ENTER and NORMAL produce lines; any other messageType is
                            // skipped silently.
                            switch (msgObj["messageType"].ToString())
                            {
                                case "USER_ENTER":
                                    AddWelcomeDanmaku(msgObj["nickname"].ToString());
                                    break;
                                case "NORMAL":
                                    AddChatDanmaku(msgObj["nickname"].ToString(), msgObj["context"].ToString());
                                    break;
                            }
                        }
                        break;
                }
            }
            catch (Exception e) {
                Console.WriteLine(String.Format("Message process error: {0}",e.Message));
            }
        }

        /// <summary>
        /// Serves one client at a time (at most one instance). Each connection supplies one
        /// message, read until the client closes its end; Disconnect then frees the pipe for the
        /// next client. Any exception leaves the loop and ends listening for the rest of the run.
        /// The callback runs on whatever thread resumes after the await.
        /// </summary>
        public static async void StartListeningAsync(string pipeName, Action<string> messageReceived)
        {
            try
            {
                using (var pipe = new NamedPipeServerStream(
                  pipeName, // The unique pipe name.
                  PipeDirection.InOut, // The pipe is bi-directional.
                  1, // Max num of server instances.
                  PipeTransmissionMode.Message, // Message-based communication.
                  PipeOptions.Asynchronous)) // Use asynchronous (overlapped) I/O.
                {
                    while (true)
                    {
                        await pipe.WaitForConnectionAsync();
                        // The reader is left undisposed, because disposing it would also close the
                        // pipe the loop reuses.
                        string message = new StreamReader(pipe).ReadToEnd();
                        // ReadToEnd returns an empty string rather than null when the client sends
                        // nothing. That empty string reaches the callback, where JSON parsing
                        // fails and is caught.
                        if (message!=null && messageReceived != null)
                        {
                            messageReceived(message);
                        }
                        pipe.Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("打开Pipe出错：" + e.Message);
            }
        }
        /// <summary>
        /// Keeps the title window glued to the overlay's top edge, at the same left and width,
        /// whenever the overlay moves.
        /// </summary>
        private void MainOverlay_LocationChanged(object sender, System.EventArgs e)
        {
            this.titleWnd.Top = this.Top - titleHeight;
            this.titleWnd.Left = this.Left;
            this.titleWnd.Width = this.ActualWidth;
            this.titleWnd.Height = titleHeight;
        }

        /// <summary>
        /// Same docking as on a move, so a width change also resizes the title window.
        /// </summary>
        private void MainOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.titleWnd.Top = this.Top - titleHeight;
            this.titleWnd.Left = this.Left;
            this.titleWnd.Width = this.ActualWidth;
            this.titleWnd.Height = titleHeight;
        }

        /// <summary>
        /// Rejects non-numeric ids and any id at or below zero before touching the connection. The
        /// old connection is dropped first, and any exception from Disconnect is swallowed. The
        /// attempt then follows the same one-try-plus-six-retries pattern as the load path.
        /// </summary>
        private async void OKBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.roomWnd.Hide();
            try {
                Console.WriteLine(roomWnd.RoomIdText.Text.Trim());
                roomId = Convert.ToInt32(roomWnd.RoomIdText.Text.Trim());
            }
            catch (Exception) {
                AddLogMsg("请传入正确的房间号。");
                return;
            }
            if (roomId<=0)
            {
                AddLogMsg("请传入正确的房间号。");
                return;
            }
            try
            {
                danmuConn.Disconnect();
            }
            catch (Exception) { }
            bool isSuccess = await danmuConn.ConnectAsync(roomId);

            if (!isSuccess && danmuConn.Error != null)
            {
                Console.WriteLine("连接出错：" + danmuConn.Error?.ToString());
            }
            int trytime = 0;
            while (!isSuccess)
            {
                if (trytime > 5)
                {
                    break;
                }
                trytime++;
                await Task.Delay(1000);
                isSuccess = await danmuConn.ConnectAsync(roomId);
            }
            if (!isSuccess)
            {
                AddLogMsg("连接出错：" + danmuConn.Error?.ToString());
            }
        }

        /// <summary>
        /// Both expressions read the process working directory. The room dialog opens only when a
        /// file named configUrl exists there.
        /// </summary>
        private void TitleBar_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            string currentPath1 = Directory.GetCurrentDirectory() + "/configUrl";
            string currentpath2 = Environment.CurrentDirectory + "/configUrl";
            if (File.Exists(currentPath1) || File.Exists(currentpath2))
            {
               this.roomWnd.Show();
            }
        }
        /// <summary>
        /// Setting Topmost to false and then true makes WPF apply the value again, which puts the
        /// overlay back on top of the z-order even if it was already topmost. The icon shows the
        /// new state.
        /// </summary>
        private void sb_TopBtnClicked(object sender, RoutedEventArgs e)
        {
            topmost = !topmost;
            if (topmost)
            {
                this.titleWnd.TopImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/res/icon43.png", UriKind.Relative));
                this.Topmost = false;
                this.Topmost = true;
            }
            else
            {
                this.titleWnd.TopImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/res/icon40.png", UriKind.Relative));
                this.Topmost = false;
            }
        }

        /// <summary>
        /// While locked, the overlay lets all mouse input pass through to the windows below.
        /// </summary>
        bool locked = false;
        /// <summary>
        /// Locking adds the layered and transparent extended styles, so mouse input falls through
        /// the overlay. The title window gets no such style, so its button stays clickable to
        /// unlock.
        /// </summary>
        private void sb_DisplayBtnClicked(object sender, RoutedEventArgs e)
        {
            locked = !locked;
            if (locked)
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                exStyle = exStyle | WS_EX_LAYERED | WS_EX_TRANSPARENT;
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
                this.titleWnd.LockImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/res/icon42.png", UriKind.Relative));

                this.Background = overlayLockBackground;
                this.GiftTitle.Background = subtitleLockBackground;
                this.ChatTitle.Background = subtitleLockBackground;
            }
            else
            {
                // The unlock branch also calls titleWnd.Show, in case the timer has hidden it.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                // Only the transparent bit is cleared; the layered bit stays, and the unlocked look
                // comes back.
                exStyle = exStyle & (~WS_EX_TRANSPARENT);
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
                this.titleWnd.LockImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/res/icon45.png", UriKind.Relative));

                this.Background = overlayBackground;
                this.GiftTitle.Background = subtitleBackground;
                this.ChatTitle.Background = subtitleBackground;
                this.titleWnd.Show();
            }
        }


        /// <summary>
        /// Clears only the click-through bit; it leaves locked, the lock icon and the brushes
        /// unchanged.
        /// </summary>
        private void sbUnlockBtnClicked(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            exStyle = exStyle & (~WS_EX_TRANSPARENT);
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
        }

        /// <summary>
        /// Closes the application's main window and then ends the application.
        /// </summary>
        private void sb_CloseBtnClicked(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION (2) makes Windows treat the press as a caption
        /// drag, so the borderless overlay can be moved from the title window.
        /// </summary>
        private void sb_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            SendMessage(helper.Handle, WM_NCLBUTTONDOWN, 2, 0);
        }

        public const int WM_NCLBUTTONDOWN = 0xA1;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);
        
        /// <summary>
        /// Reports fullscreen when the foreground window's rectangle equals the desktop window's
        /// exactly; the desktop, shell and WorkerW windows never count. For example, a 1920x1080
        /// window at 0,0 on a 1920x1080 desktop matches, while a maximized window that leaves the
        /// taskbar visible does not.
        /// </summary>
        private bool CheckFullscreen()
        {
            bool isFullScreen = false;
            IntPtr ForegroundWindowHandle = GetForegroundWindow();
            IntPtr DesktopWindowHandle = GetDesktopWindow();
            IntPtr ShellWindowHandle = GetShellWindow();
            StringBuilder sbClassName = new StringBuilder(256);
            GetClassName(ForegroundWindowHandle, sbClassName, sbClassName.Capacity);
            if (sbClassName.ToString() == "WorkerW") return false;
            if (ForegroundWindowHandle != DesktopWindowHandle &&
            ForegroundWindowHandle != ShellWindowHandle
            )
            {
                RECT ForegroundRECT;
                RECT desktopRECT;
                GetWindowRect(DesktopWindowHandle, out desktopRECT);
                GetWindowRect(ForegroundWindowHandle, out ForegroundRECT);
                if (
                (ForegroundRECT.left == desktopRECT.left
               && ForegroundRECT.top == desktopRECT.top 
               && ForegroundRECT.right == desktopRECT.right 
               && ForegroundRECT.bottom == desktopRECT.bottom)
               )
                {
                    isFullScreen = true;
                }
            }
            return isFullScreen;
        }

        /// <summary>
        /// While a fullscreen window is in front, each tick puts the overlay back on top (only if
        /// pinned) and hides the title window; otherwise the title window is shown again.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs eventArgs)
        {
            if (CheckFullscreen())
            {
                if (this.topmost)
                {
                    this.Topmost = false;
                    this.Topmost = true;
                }
                if (this.titleWnd != null)
                {
                    this.titleWnd.Hide();
                }
            }
            else
            {
                if (this.titleWnd != null)
                {
                    this.titleWnd.Show();
                }
            }
        }
        /// <summary>
        /// Assumes the storyboard has at least three child timelines. The third one's target, if it
        /// is a DanmakuTextControl, is removed from the chat panel once the animation finishes.
        /// </summary>
        private void sb_Completed(object sender, EventArgs e)
        {
            var clocks = sender as ClockGroup;
            if (clocks == null)
                return;

            var textControl = Storyboard.GetTarget((clocks.Children[2]).Timeline) as DanmakuTextControl;
            if (textControl != null)
            {
                ChatLayoutRoot.Children.Remove(textControl);
            }
        }

        private void overlay_Deactivated(object sender, EventArgs e)
        {
            
        }

        private void overlay_Activated(object sender, EventArgs e)
        {
            ShowWindow();
        }

        /// <summary>
        /// Restores the window from minimized and asks Windows to make it the foreground window.
        /// </summary>
        private void ShowWindow()
        {
            this.WindowState = WindowState.Normal;
            WINAPI.USER32.SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        private void ClearGiftDanmaku()
        {
            this.GiftLayoutRoot.Children.Clear();
        }
        private void ClearChatDanmaku()
        {
            this.ChatLayoutRoot.Children.Clear();
        }
        /// <summary>
        /// Trims the panel to its newest 10 lines before adding, so it holds at most 11. The four
        /// text runs read sender, a fixed connector, recipient, then gift and count; ("A", "B",
        /// "Rose", "3") shows "A 送给 B Rose X 3". ChangeHeight is called with the panel width before
        /// insertion, and scrolling to the bottom keeps the newest line in view.
        /// </summary>
        private void AddGiftDanmaku(string userName, string toUserName, string giftName, string num)
        {
            if (this.GiftLayoutRoot.Children.Count > 10)
            {
                this.GiftLayoutRoot.Children.RemoveRange(0, this.GiftLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.nameForeground;
            line.prefix.Text = userName;

            line.UserName.Foreground = this.textForeground;
            line.UserName.Text = " 送给 ";

            line.sp.Foreground = this.nameForeground;
            line.sp.Text = toUserName;

            line.ToUserName.Foreground = this.textForeground;
            line.ToUserName.Text = " " + giftName + " X " + num;

            line.Text.Text = "";

            line.ChangeHeight(GiftLayoutRoot.ActualWidth);
            this.GiftLayoutRoot.Children.Add(line);

            this.GiftScrollView.ScrollToBottom();
        }
        /// <summary>
        /// Same layout as the string overload, but every field comes from the nested "context"
        /// object of a DanmakuLoader message.
        /// </summary>
        private void AddGiftDanmaku(JObject msgObj)
        {
            if (this.GiftLayoutRoot.Children.Count > 10)
            {
                this.GiftLayoutRoot.Children.RemoveRange(0, this.GiftLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.nameForeground;
            line.prefix.Text = msgObj["context"]["nickname"].ToString();

            line.UserName.Foreground = this.textForeground;
            line.UserName.Text = " 送给 ";

            line.sp.Foreground = this.nameForeground;
            line.sp.Text = msgObj["context"]["toNickname"].ToString();

            line.ToUserName.Foreground = this.textForeground;
            line.ToUserName.Text = " " + msgObj["context"]["goodsName"].ToString() + " X " + msgObj["context"]["goodsNum"].ToString();

            line.Text.Text = "";

            line.ChangeHeight(GiftLayoutRoot.ActualWidth);
            this.GiftLayoutRoot.Children.Add(line);

            this.GiftScrollView.ScrollToBottom();
        }

        /// <summary>
        /// The colours are swapped compared with a chat line: the fixed wording is in text colour
        /// and only the nickname is in name colour.
        /// </summary>
        private void AddWelcomeDanmaku(string userName)
        {
            if (this.ChatLayoutRoot.Children.Count > 10)
            {
                this.ChatLayoutRoot.Children.RemoveRange(0, this.ChatLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.textForeground;
            line.prefix.Text = "欢迎 ";

            line.UserName.Foreground = this.nameForeground;
            line.UserName.Text = userName;

            line.sp.Foreground = this.textForeground;
            line.sp.Text = " 进入直播间";

            line.ToUserName.Text = "";

            line.Text.Text = "";

            line.ChangeHeight(ChatLayoutRoot.ActualWidth);
            this.ChatLayoutRoot.Children.Add(line);

            this.ChatScrollView.ScrollToBottom();
        }
        /// <summary>
        /// Reads the nickname from the nested "context" object, unlike the pipe path, which passes
        /// it in directly.
        /// </summary>
        private void AddWelcomeDanmaku(JObject msgObj)
        {
            if (this.ChatLayoutRoot.Children.Count > 10)
            {
                this.ChatLayoutRoot.Children.RemoveRange(0, this.ChatLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.textForeground;
            line.prefix.Text = "欢迎 ";

            line.UserName.Foreground = this.nameForeground;
            line.UserName.Text = msgObj["context"]["nickname"].ToString();

            line.sp.Foreground = this.textForeground;
            line.sp.Text = " 进入直播间";

            line.ToUserName.Text = "";

            line.Text.Text = "";

            line.ChangeHeight(ChatLayoutRoot.ActualWidth);
            this.ChatLayoutRoot.Children.Add(line);

            this.ChatScrollView.ScrollToBottom();
        }

        /// <summary>
        /// The message runs straight after the nickname, with a leading space; the remaining runs
        /// are blanked.
        /// </summary>
        private void AddChatDanmaku(string userName, string content)
        {
            if (this.ChatLayoutRoot.Children.Count > 10)
            {
                this.ChatLayoutRoot.Children.RemoveRange(0, this.ChatLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.nameForeground;
            line.prefix.Text = userName;

            line.UserName.Foreground = this.textForeground;
            line.UserName.Text = " " + content;
            line.sp.Text = "";
            line.ToUserName.Text = "";

            line.Text.Text = "";

            line.ChangeHeight(ChatLayoutRoot.ActualWidth);
            this.ChatLayoutRoot.Children.Add(line);

            this.ChatScrollView.ScrollToBottom();
        }

        /// <summary>
        /// Reads the top-level fields "from_nickname" and "content", not a nested "context" object.
        /// </summary>
        private void AddChatDanmaku(JObject msgObj)
        {
            if (this.ChatLayoutRoot.Children.Count > 10)
            {
                this.ChatLayoutRoot.Children.RemoveRange(0, this.ChatLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Foreground = this.nameForeground;
            line.prefix.Text = msgObj["from_nickname"].ToString();

            line.UserName.Foreground = this.textForeground;
            line.UserName.Text = " " + msgObj["content"].ToString();
            line.sp.Text = "";
            line.ToUserName.Text = "";

            line.Text.Text = "";

            line.ChangeHeight(ChatLayoutRoot.ActualWidth);
            this.ChatLayoutRoot.Children.Add(line);

            this.ChatScrollView.ScrollToBottom();
        }

        /// <summary>
        /// Status lines share the chat panel and its 11-line cap. They use only the last text run,
        /// in gray, with the four name runs left empty.
        /// </summary>
        private void AddLogMsg(String log)
        {
            if (this.ChatLayoutRoot.Children.Count > 10)
            {
                this.ChatLayoutRoot.Children.RemoveRange(0, this.ChatLayoutRoot.Children.Count - 10);
            }
            DanmakuTextControl line = new DanmakuTextControl(0, false);
            line.prefix.Text = "";
            line.UserName.Text = "";
            line.sp.Text = "";
            line.ToUserName.Text = "";

            line.Text.Text = log;
            line.Text.Foreground = Brushes.Gray;

            line.ChangeHeight(ChatLayoutRoot.ActualWidth);
            this.ChatLayoutRoot.Children.Add(line);

            this.ChatScrollView.ScrollToBottom();
        }

        /// <summary>
        /// Type 0 is a welcome, 1 a chat line and 2 a gift; any other type is ignored.
        /// </summary>
        private void danmuConn_ReceivedDanmaku(object sender, ReceivedDanmakuArgs e)
        {
            switch (e.type)
            {
                case 0:
                    AddWelcomeDanmaku(e.msgObj);
                    break;
                case 1:
                    AddChatDanmaku(e.msgObj);
                    break;
                case 2:
                    AddGiftDanmaku(e.msgObj);
                    break;
            }
        }

        /// <summary>
        /// Reconnects to the current roomId with the same single-attempt-plus-six-retries pattern.
        /// Failure is reported in the chat panel only after all attempts fail.
        /// </summary>
        private async void danmuConn_Disconnected(object sender, DisconnectEvtArgs args)
        {
            bool isSuccess = await danmuConn.ConnectAsync(roomId);

            if (!isSuccess && danmuConn.Error != null)
            {

                Console.WriteLine("连接出错：" + danmuConn.Error?.ToString());
            }
            int trytime = 0;
            while (!isSuccess)
            {
                if (trytime > 5)
                {
                    break;
                }
                trytime++;
                await Task.Delay(1000);
                isSuccess = await danmuConn.ConnectAsync(roomId);
            }
            if (!isSuccess)
            {
                AddLogMsg("连接出错：" + danmuConn.Error?.ToString());
            }
        }

        /// <summary>
        /// Public so it can be attached to a PropertyChanged event; each change reapplies the
        /// capture setting.
        /// </summary>
        public void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.SetWindowAffinity();
        }

        /// <summary>
        /// WDA_EXCLUDEFROMCAPTURE keeps the window visible on screen while leaving it out of
        /// screenshots and screen recordings.
        /// </summary>
        private void SetWindowAffinity()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            SetWindowDisplayAffinity(helper.Handle, affinity ? WindowDisplayAffinity.WDA_EXCLUDEFROMCAPTURE : WindowDisplayAffinity.WDA_NONE);
        }

        /// <summary>
        /// Reads the DPI of the window's device through a System.Drawing Graphics that is disposed
        /// before returning; 100% scaling usually gives 96 on both axes and 150% gives 144.
        /// </summary>
        public static Dpi GetDpiByGraphics(IntPtr hwnd)
        {
            double dpiX;
            double dpiY;
            using (var graphics = System.Drawing.Graphics.FromHwnd(hwnd))
            {
                dpiX = graphics.DpiX;
                dpiY = graphics.DpiY;
            }
            return new Dpi(dpiX, dpiY);
        }

        public struct Dpi
        {
            public double X { get; set; }

            public double Y { get; set; }

            public Dpi(double x, double y)
            {
                this.X = x;
                this.Y = y;
            }
        }
    }
}
