/*
 * Turns a validated login session into a running game client. Prepare checks the session, locates
 * SEP.exe under the client's Bin directory, refuses reparse points and builds a quoted command
 * line. Start then writes the session's server host and port into sep.ini in that directory
 * through the Win32 profile API and launches the executable via the shell. Because Prepare runs
 * first, an invalid session or a missing client fails before sep.ini is touched.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;

namespace BririLix
{
    public sealed class GameLaunchPlan
    {
        public string Executable { get; set; }
        public string WorkingDirectory { get; set; }
        public string Arguments { get; set; }
    }

    public static class GameLauncher
    {
        /// <summary>
        /// Creates or overwrites a key in the named section of an ini file and returns false when
        /// the write fails.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string path);

        /// <summary>
        /// The user key must be 1–512 printable ASCII characters without quote or backslash, so
        /// Quote can wrap it unchanged. The host must be non-blank, at most 253 characters and
        /// recognised by Uri.CheckHostName as a DNS name or IP. The port must lie in 1–65535.
        /// </summary>
        public static void ValidateSession(LoginResult session)
        {
            if (session == null || session.Account == null || !Regex.IsMatch(session.Account, "\\A[A-Za-z0-9._@-]{3,64}\\z")
                || string.IsNullOrEmpty(session.UserKey) || session.UserKey.Length > 512
                || Array.Exists(session.UserKey.ToCharArray(), c => c < 33 || c > 126 || c == '"' || c == '\\')
                || string.IsNullOrWhiteSpace(session.GameHost) || session.GameHost.Length > 253
                || Uri.CheckHostName(session.GameHost) == UriHostNameType.Unknown || session.GamePort < 1 || session.GamePort > 65535)
                throw new InvalidDataException("游戏登录凭证无效，请重新登录。");
        }

        public static GameLaunchPlan Prepare(LauncherConfig config, LoginResult session)
        {
            ValidateSession(session);
            var root = LauncherPaths.ClientDirectory(config);
            var binDirectory = Path.Combine(root, "Bin");
            var executable = Path.Combine(binDirectory, "SEP.exe");
            if (!File.Exists(executable)) throw new FileNotFoundException("客户端尚未准备完成，请先更新资源。");
            // Root, Bin and the executable are each checked for reparse points such as symbolic
            // links or junctions.
            foreach (var path in new string[] { root, binDirectory, executable })
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("客户端目录包含重解析链接，请使用普通安装目录。");
            // The two session values are quoted so they stay one argument each. They are followed
            // by three fixed tokens, all joined with single spaces.
            var args = string.Join(" ", new string[] {
                Quote("USERID=" + session.Account),
                Quote("USERKEY=" + session.UserKey),
                "UNDERAGE=0",
                "-LauncherPassed",
                "xhdrhk"
            });
            return new GameLaunchPlan { Executable = executable, WorkingDirectory = binDirectory, Arguments = args };
        }

        public static void Start(LauncherConfig config, LoginResult session)
        {
            var plan = Prepare(config, session);
            var ini = Path.Combine(plan.WorkingDirectory, "sep.ini");
            if (!File.Exists(ini)) throw new FileNotFoundException("缺少客户端配置，请先修复资源。");
            if ((File.GetAttributes(ini) & FileAttributes.ReparsePoint) != 0) throw new IOException("客户端配置不能是符号链接。");
            // Both values must be written, or an IOException is thrown before any launch is
            // attempted.
            if (!WritePrivateProfileString("SephirothUI.Game_Login", "ServerHost", session.GameHost, ini)
                || !WritePrivateProfileString("SephirothUI.Game_Login", "ServerPort", session.GamePort.ToString(CultureInfo.InvariantCulture), ini))
                throw new IOException("无法写入游戏服务器配置，请检查安装目录权限。");

            try
            {
                // With shell execute, a Win32Exception from the shell, for example a declined
                // elevation prompt, is rethrown as IOException.
                Process.Start(new ProcessStartInfo(plan.Executable, plan.Arguments)
                {
                    WorkingDirectory = plan.WorkingDirectory,
                    UseShellExecute = true
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new IOException("游戏未能启动，可能已取消权限提示或缺少运行库。");
            }
        }

        /// <summary>
        /// Text containing a quote, backslash or control character is rejected because it could end
        /// or alter the quoted argument. Spaces are allowed, since the surrounding quotes keep them
        /// inside one argument.
        /// </summary>
        private static string Quote(string text)
        {
            if (Array.Exists(text.ToCharArray(), c => c == '"' || c == '\\' || Char.IsControl(c))) throw new InvalidDataException("启动参数无效。");
            return "\"" + text + "\"";
        }
    }
}
