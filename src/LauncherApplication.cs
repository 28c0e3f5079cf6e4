/*
 * Starts the launcher by loading the configuration and building the main window, then either
 * renders a preview to the path given after "--render-ui" or runs the interactive app.
 * "--register" opens the register page first, and "--compact" picks the smaller preview size. Any
 * startup exception shows an error box and returns exit code 1.
 */
using System;
using System.Windows;

namespace BririLix
{
    public sealed class LauncherApplication : Application
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                var app = new LauncherApplication();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;

                string previewPath = ArgumentValue(args, "--render-ui");
                bool previewMode = !string.IsNullOrEmpty(previewPath);

                LauncherConfig config = null;
                string loadError = null;
                // A config load failure is caught separately, so the window is still built and
                // receives the error message.
                try
                {
                    config = ConfigLoader.Load();
                }
                catch (Exception ex)
                {
                    loadError = ex.Message;
                }

                // In preview mode a failed load is replaced with defaults and its error dropped,
                // so rendering does not need a valid config.
                if (previewMode && config == null)
                {
                    config = new LauncherConfig();
                    config.ProductName = "凯旋";
                    config.ClientDirectory = "client";
                    loadError = null;
                }

                var window = new LauncherWindow(config, loadError, previewMode);

                if (HasArgument(args, "--register"))
                {
                    window.ShowRegisterPage();
                }

                // Preview returns before Run, so no event loop or unhandled-exception handler is
                // set up.
                if (previewMode)
                {
                    bool compactPreview = HasArgument(args, "--compact");
                    window.RenderPreview(previewPath, compactPreview ? 860 : 1060, compactPreview ? 620 : 720);
                    app.Shutdown();
                    return 0;
                }

                // Marking the exception handled after the warning keeps the app running instead of
                // terminating.
                app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
                {
                    MessageBox.Show("操作未能完成，请重新打开登录器后重试。", "凯旋", MessageBoxButton.OK, MessageBoxImage.Warning);
                    e.Handled = true;
                };

                app.Run(window);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("登录器无法启动。请检查安装文件是否完整。\n" + ex.Message, "凯旋", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        private static string ArgumentValue(string[] args, string name)
        {
            // The loop stops one short of the end, so a trailing name with no value returns null,
            // and the first match wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.Ordinal))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        private static bool HasArgument(string[] args, string name)
        {
            // Matching is ordinal and case-sensitive.
            foreach (string item in args)
            {
                if (string.Equals(item, name, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
