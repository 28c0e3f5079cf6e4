using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BririLix
{
    /// <summary>
    /// The main window, built in code: a login page and a registration page above a status area
    /// that shows messages and update progress.
    /// </summary>
    public sealed class LauncherWindow : Window
    {
        private readonly LauncherConfig config;
        private readonly DockPanel layout = new DockPanel();
        private readonly ContentControl page = new ContentControl();
        private readonly StackPanel loginPage = new StackPanel();
        private readonly StackPanel registerPage = new StackPanel();
        private readonly TextBox accountBox = new TextBox();
        private readonly PasswordBox passwordBox = new PasswordBox();
        private readonly CheckBox rememberBox = new CheckBox { Content = "记住账号", Foreground = Brushes.White };
        private readonly TextBox registerAccountBox = new TextBox();
        private readonly PasswordBox registerPasswordBox = new PasswordBox();
        private readonly Button updateButton;
        private readonly TextBlock statusText = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock progressText = new TextBlock { Foreground = Brushes.LightGray };
        private readonly ProgressBar progressBar = new ProgressBar { Height = 10, Maximum = 100, Margin = new Thickness(0, 6, 0, 6) };
        private CancellationTokenSource running;

        public LauncherWindow(LauncherConfig config, string loadError, bool previewMode)
        {
            this.config = config;
            Title = config != null ? config.ProductName : "凯旋";
            Width = 1060;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // A preview reads no stored account, so a picture never shows a real user's name.
            if (!previewMode)
            {
                accountBox.Text = CredentialStore.LoadAccount();
            }
            rememberBox.IsChecked = accountBox.Text.Length > 0;
            AddRows(loginPage, "账号登录",
                Caption("账号"), accountBox, Caption("密码"), passwordBox, rememberBox,
                MakeButton("登录并开始游戏", delegate { Run(LoginAsync); }),
                MakeButton("注册新账号", delegate { ShowRegisterPage(); }));
            AddRows(registerPage, "注册账号",
                Caption("账号（3–64 位字母、数字或 . _ @ -）"), registerAccountBox,
                Caption("密码（8–64 位，不含空格）"), registerPasswordBox,
                MakeButton("注册", delegate { Run(RegisterAsync); }),
                MakeButton("返回登录", delegate { ShowLoginPage(); }));
            updateButton = MakeButton("更新 / 修复资源", delegate { Run(UpdateAsync); });
            updateButton.Width = 160;

            var status = new DockPanel { Margin = new Thickness(24, 12, 24, 16) };
            DockPanel.SetDock(updateButton, Dock.Right);
            status.Children.Add(updateButton);
            var lines = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            lines.Children.Add(statusText);
            lines.Children.Add(progressBar);
            lines.Children.Add(progressText);
            status.Children.Add(lines);
            DockPanel.SetDock(status, Dock.Bottom);

            var card = new Border
            {
                Width = 360,
                Padding = new Thickness(28),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x18, 0x1C, 0x28)),
                Child = page
            };
            var heading = new TextBlock { Text = Title, FontSize = 30, Foreground = Brushes.Gold, Margin = new Thickness(32, 24, 32, 0) };
            DockPanel.SetDock(heading, Dock.Top);
            layout.Background = new LinearGradientBrush(Color.FromRgb(0x1B, 0x23, 0x3A), Color.FromRgb(0x3A, 0x1E, 0x24), 45);
            layout.Children.Add(status);
            layout.Children.Add(heading);
            layout.Children.Add(card);
            Content = layout;
            ShowLoginPage();

            statusText.Text = loadError ?? "请登录账号。";
            SetBusy(false);
            // Closing ends the running action; its own handler then gives the controls back.
            Closing += delegate
            {
                if (running != null) running.Cancel();
            };
        }

        public void ShowRegisterPage()
        {
            page.Content = registerPage;
        }

        private void ShowLoginPage()
        {
            page.Content = loginPage;
        }

        /// <summary>
        /// Lays the content out at the given size and writes it as a PNG without showing the
        /// window.
        /// </summary>
        public void RenderPreview(string path, int width, int height)
        {
            layout.Measure(new Size(width, height));
            layout.Arrange(new Rect(0, 0, width, height));
            layout.UpdateLayout();
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(layout);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        private async Task<string> LoginAsync(CancellationToken token)
        {
            string account = accountBox.Text;
            LoginResult session = await new AccountService(config).LoginAsync(account, passwordBox.Password, token);
            CredentialStore.SaveAccount(rememberBox.IsChecked == true ? account : null);
            var updater = new ResourceUpdater(config);
            if (!await updater.IsReadyAsync(token))
            {
                await updater.UpdateAsync(new Progress<UpdateProgress>(ShowProgress), token);
            }
            GameLauncher.Start(config, session);
            return "游戏已启动，祝您游戏愉快。";
        }

        private async Task<string> RegisterAsync(CancellationToken token)
        {
            string account = registerAccountBox.Text;
            await new AccountService(config).RegisterAsync(account, registerPasswordBox.Password, token);
            registerPasswordBox.Clear();
            accountBox.Text = account;
            passwordBox.Clear();
            ShowLoginPage();
            return "注册成功，请使用新账号登录。";
        }

        private async Task<string> UpdateAsync(CancellationToken token)
        {
            UpdateResult result = await new ResourceUpdater(config).UpdateAsync(new Progress<UpdateProgress>(ShowProgress), token);
            return string.Format("资源已就绪：下载 {0} 个文件，校验 {1} 个文件，共下载 {2:0.0} MB。",
                result.DownloadedFiles, result.VerifiedFiles, result.DownloadedBytes / 1048576.0);
        }

        /// <summary>
        /// Runs one action with the controls disabled. What the services throw for the user ends
        /// in the status line; anything else reaches the application's unhandled-error warning.
        /// </summary>
        private async void Run(Func<CancellationToken, Task<string>> action)
        {
            running = new CancellationTokenSource();
            SetBusy(true);
            try
            {
                statusText.Text = await action(running.Token);
            }
            catch (OperationCanceledException)
            {
                statusText.Text = "操作已取消。";
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is CryptographicException || ex is UnauthorizedAccessException)
            {
                statusText.Text = ex.Message;
            }
            finally
            {
                running.Dispose();
                running = null;
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            // Without a config every action stays disabled; only the load error is shown.
            page.IsEnabled = updateButton.IsEnabled = !busy && config != null;
        }

        private void ShowProgress(UpdateProgress value)
        {
            statusText.Text = value.Message;
            progressBar.Value = value.TotalBytes > 0 ? 100.0 * value.CompletedBytes / value.TotalBytes : 0;
            progressText.Text = string.Format("{0}  {1}/{2} 个文件  {3:0.00} MB/s",
                value.CurrentFile, value.FilesCompleted, value.TotalFiles, value.BytesPerSecond / 1048576.0);
        }

        private static void AddRows(StackPanel panel, string heading, params UIElement[] rows)
        {
            panel.Children.Add(new TextBlock { Text = heading, FontSize = 22, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 16) });
            foreach (UIElement row in rows)
            {
                if (row is Control)
                {
                    ((Control)row).Margin = new Thickness(0, 0, 0, 10);
                    ((Control)row).Padding = new Thickness(6, 4, 6, 4);
                }
                panel.Children.Add(row);
            }
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock { Text = text, Foreground = Brushes.LightGray, Margin = new Thickness(0, 0, 0, 4) };
        }

        private static Button MakeButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text };
            button.Click += click;
            return button;
        }
    }
}
