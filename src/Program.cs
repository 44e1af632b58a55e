/*
 * Runs another program as a child process and chooses which copy of it to run. It first finds a
 * root directory and reads an update-manifest address and an API address from update.cfg. It then
 * picks a version directory from pointer files, starts the Host executable there and waits for it
 * to exit. Exit code 100 makes it pick the version again and relaunch, up to a limit. Any other
 * nonzero code raises a failure counter kept on disk, and reaching the threshold swaps the current
 * and previous pointers. The static _root and _stateDir are set at the start of Main, and every
 * helper reads them, so they must be resolved first.
 */
using System.Globalization;

namespace SynoZo.Stub;

/// <summary>
/// lorvoLix 外壳（Stub）：解析版本目录后以子进程拉起 Host。
///
/// 启动顺序：
///   1. 解析根目录（exe 同级含 versions/ 即视作根；否则回退 %LocalAppData%\lorvoLix）
///   2. 从 update.cfg 读取更新源（manifest.json）与 API 地址
///   3. 读指针决定实际运行版本，拉起 lorvoLix.Host.exe
///   4. 若异常退出，对照异常启动计数做回滚
///
/// 退出码约定：
///   Host 正常退出 → 0（重置计数）
///   Host 退出码 100 表示“请 Stub 重新拉起一次”，其它非 0 按异常启动计数
/// </summary>
internal static class Program
{
    /// <summary>连续异常启动达到该次数时，触发回滚。</summary>
    private const int MaxConsecutiveFailures = 3;

    /// <summary>Host 请求重启的退出码（避免与真正的异常退出码混淆）。</summary>
    private const int RelaunchExitCode = 100;

    /// <summary>Stub 会反复拉起 Host 以应用更新；给一个上限避免死循环。</summary>
    private const int MaxRelaunches = 3;

    /// <summary>
    /// A version directory counts as usable only if this file is in it, and it is also the file
    /// that gets launched.
    /// </summary>
    private const string HostExeName = "lorvoLix.Host.exe";

    /// <summary>「根」：exe 同级里有 versions/ 就是根（正式目录与安装根都是同一约定）。</summary>
    private static string _root = "";

    /// <summary>Stub 自身的状态目录（异常计数等）。</summary>
    private static string _stateDir = "";

    [STAThread]
    private static int Main(string[] args)
    {
        // Any exception not caught further down ends here as Stub exit code 1, after a best-effort
        // log entry.
        try
        {
            // This must run before the config probes, pointer lookup and failure counter, because
            // they all build paths from _root.
            _root = ResolveRoot();
            _stateDir = Path.Combine(_root, "state");
            Directory.CreateDirectory(_stateDir);

            var log = new Log(Path.Combine(_root, "logs", "stub.log"));
            log.Write("────────────────────────────────");
            log.Write("Stub 启动 · root=" + _root);

            // Both addresses are read once, before the loop, so every relaunch passes the same
            // values even if update.cfg changes in between.
            var manifestUrl = ResolveManifestUrl();
            var apiUrl = ResolveApiUrl();
            log.Write("更新源：" + (manifestUrl.Length > 0 ? manifestUrl : "（未配置）"));
            log.Write("API 源：" + (apiUrl.Length > 0 ? apiUrl : "（未配置）"));

            // Counts only Host-requested restarts (code 100), not failures.
            var relaunch = 0;
            while (true)
            {
                // Resolved again on every pass, so a pointer the Host rewrote before asking for a
                // restart takes effect on the next launch.
                var appDir = ResolveAppDir(log);
                if (appDir is null)
                {
                    log.Write("找不到任何可运行的版本目录，退出。");
                    // Exit codes 2, 3 and 4 are returned before HandleExitCode, so these launch
                    // problems never touch the failure counter.
                    return 2;
                }

                var (version, appPath) = appDir.Value;
                log.Write("选定版本 " + version + " · 目录 " + appPath);

                var hostExe = Path.Combine(appPath, HostExeName);
                if (!File.Exists(hostExe))
                {
                    log.Write("版本目录缺少 " + HostExeName + "，退出。");
                    return 3;
                }

                // ArgumentList quotes each entry on its own, so paths with spaces stay single
                // arguments.
                var info = new System.Diagnostics.ProcessStartInfo(hostExe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = appPath,
                    // 参数给 Host：版本目录、版本号、根目录、更新源与 API 地址
                    ArgumentList =
                    {
                        "--app", appPath, "--version", version,
                        "--root", _root, "--manifest", manifestUrl, "--api", apiUrl,
                    },
                };

                int exitCode;
                using (var process = System.Diagnostics.Process.Start(info))
                {
                    if (process is null)
                    {
                        log.Write("Process.Start 返回 null，启动 Host 失败。");
                        return 4;
                    }

                    // Blocks until the Host ends, so the Stub stays alive for the Host's whole
                    // lifetime.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }

                log.Write($"Host 已退出 · code={exitCode}");

                // With a limit of 3, the first three 100 codes relaunch (relaunch = 1, 2, 3). The
                // fourth makes relaunch 4, which exceeds 3, so the Stub returns 0 after four Host
                // runs without changing the failure count.
                if (exitCode == RelaunchExitCode)
                {
                    // Host 希望重启（可能刚应用了更新），重新解析版本并拉起。
                    if (++relaunch > MaxRelaunches)
                    {
                        log.Write($"重启次数已达上限（{MaxRelaunches}），停止。");
                        return 0;
                    }

                    log.Write($"收到重启请求，第 {relaunch} 次重新拉起。");
                    continue;
                }

                // Only codes other than 100 reach here, and the Stub passes the Host's code on as
                // its own exit code.
                HandleExitCode(exitCode, log);
                return exitCode;
            }
        }
        catch (Exception ex)
        {
            TryLogFatal(ex);
            return 1;
        }
    }

    /// <summary>
    /// 解析「根」：
    ///   ① exe 同级含 versions/  → 根就是 exe 这一级（正式目录 / 安装目录）
    ///   ② 否则回退 %LocalAppData%\lorvoLix（开发时从 bin\ 直接拉起）
    /// </summary>
    private static string ResolveRoot()
    {
        // Drops the trailing separator from BaseDirectory, so the root compares and combines the
        // same way as the other paths built from it.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        if (Directory.Exists(Path.Combine(dir, "versions")))
        {
            return dir;
        }

        // This directory is not created here; Main creates its state subfolder right after.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvoLix");
    }

    /// <summary>
    /// 从 update.cfg 读清单地址（优先 exe 目录，其次根目录）。
    /// 文件行：base=&lt;url&gt; 或直接一行 URL。
    /// </summary>
    private static string ResolveManifestUrl()
    {
        // The exe directory is checked first, so its update.cfg wins. If that file has no usable
        // line, the root's update.cfg is tried next.
        var probes = new[]
        {
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
            _root,
        };
        foreach (var dir in probes)
        {
            var cfg = Path.Combine(dir, "update.cfg");
            if (!File.Exists(cfg))
            {
                continue;
            }

            // A file that cannot be read is treated as unconfigured, and the loop moves on to the
            // next probe directory.
            try
            {
                foreach (var raw in File.ReadAllLines(cfg))
                {
                    var line = raw.Trim();
                    // Blank lines, # lines and api= lines are skipped, and the first remaining
                    // line decides the result.
                    if (line.Length == 0 || line.StartsWith("#")
                        || line.StartsWith("api=", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (line.StartsWith("base=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "base= X/upd/ " gives "X/upd/" after trimming, which becomes
                        // "X/upd/manifest.json".
                        return line[5..].Trim().TrimEnd('/') + "/manifest.json";
                    }

                    // Any other first line is returned as-is as the manifest address, and later
                    // lines are not read.
                    return line; // 直接一行 URL
                }
            }
            catch
            {
                // 读不到就当作未配置
            }
        }

        return "";
    }

    /// <summary>读 update.cfg 里的 api= 行，若无返回空串。</summary>
    private static string ResolveApiUrl()
    {
        var probes = new[]
        {
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
            _root,
        };
        foreach (var dir in probes)
        {
            var cfg = Path.Combine(dir, "update.cfg");
            if (!File.Exists(cfg))
            {
                continue;
            }

            try
            {
                foreach (var raw in File.ReadAllLines(cfg))
                {
                    var line = raw.Trim();
                    // The first api= line in the first file that has one wins, with any trailing
                    // slashes removed.
                    if (line.StartsWith("api=", StringComparison.OrdinalIgnoreCase))
                    {
                        return line[4..].Trim().TrimEnd('/');
                    }
                }
            }
            catch
            {
                // 读不到就当作未配置
            }
        }

        return "";
    }

    /// <summary>
    /// 决定实际运行的版本目录。
    /// 优先读 versions/current.txt 指向的子目录；若指针损坏，自动回退到
    /// previous.txt，最后回退到开发布局（root/app 或 exe 同级）。
    /// </summary>
    private static (string Version, string Dir)? ResolveAppDir(Log log)
    {
        // Each pointer file holds a version name, which is used as a subdirectory name under
        // versions.
        var versionsDir = Path.Combine(_root, "versions");
        if (Directory.Exists(versionsDir))
        {
            // 依次尝试 current.txt、previous.txt
            foreach (var pointer in new[] { "current.txt", "previous.txt" })
            {
                var file = Path.Combine(versionsDir, pointer);
                if (!File.Exists(file))
                {
                    continue;
                }

                // This read is not inside a try, so an unreadable pointer file throws up to Main
                // and ends the Stub with code 1.
                var version = File.ReadAllText(file).Trim();
                if (version.Length == 0)
                {
                    log.Write("指针 " + pointer + " 为空，跳过。");
                    continue;
                }

                var dir = Path.Combine(versionsDir, version);
                // A pointer is accepted only if its directory contains the Host executable;
                // otherwise the next pointer is tried.
                if (File.Exists(Path.Combine(dir, HostExeName)))
                {
                    return (version, dir);
                }

                log.Write($"指针 {pointer} 指向 {version}，但该版本不完整，跳过。");
            }
        }

        // 开发布局兜底：同级 app/ 或 exe 同级含 Host
        var roots = new[]
        {
            Path.Combine(_root, "app"),
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
        };
        // root/app is checked before the exe directory, and the version is reported as "dev" in
        // either case.
        foreach (var dir in roots)
        {
            if (File.Exists(Path.Combine(dir, HostExeName)))
            {
                log.Write("未找到版本指针，使用开发布局 " + dir);
                return ("dev", dir);
            }
        }

        // Main turns this into exit code 2.
        return null;
    }

    /// <summary>
    /// 退出后处理：
    /// 正常关闭（0）→ 重置；异常退出（code!=0 且非 Host 主动请求重启）→ 异常计数 +1，
    /// 达阈值则交换 current/previous 回滚一次。
    /// 注：100（Host 主动请求重启）已在主循环中处理，不会走到这里。
    /// </summary>
    private static void HandleExitCode(int exitCode, Log log)
    {
        // A clean exit clears the counter, so only failures in back-to-back launches add up.
        if (exitCode == 0)
        {
            ResetFailures();
            return;
        }

        // 异常退出：累加计数
        var failures = ReadFailures() + 1;
        WriteFailures(failures);
        log.Write($"连续异常启动 {failures}/{MaxConsecutiveFailures} 次");

        if (failures < MaxConsecutiveFailures)
        {
            return;
        }

        log.Write("达到阈值，尝试回滚到上一版本。");
        if (Rollback(log))
        {
            ResetFailures();
            log.Write("回滚完成，下次启动将使用上一版本。");
        }
        else
        {
            // The counter is reset even when rollback fails, so the next crashes count from zero
            // instead of retrying rollback on every exit.
            ResetFailures();
            log.Write("没有可回滚的版本，保持现状。");
        }
    }

    /// <summary>把 current.txt 与 previous.txt 对换；写回新指针可使 Stub 下次直接用上一版本。</summary>
    private static bool Rollback(Log log)
    {
        var versionsDir = Path.Combine(_root, "versions");
        var currentFile = Path.Combine(versionsDir, "current.txt");
        var previousFile = Path.Combine(versionsDir, "previous.txt");

        if (!File.Exists(currentFile) || !File.Exists(previousFile))
        {
            return false;
        }

        var current = File.ReadAllText(currentFile).Trim();
        var previous = File.ReadAllText(previousFile).Trim();
        // An empty previous pointer, or one equal to current, leaves nothing to swap.
        if (previous.Length == 0 || previous == current)
        {
            return false;
        }

        // 检查上一版本目录是否完整
        var prevDir = Path.Combine(versionsDir, previous);
        if (!File.Exists(Path.Combine(prevDir, HostExeName)))
        {
            log.Write("previous.txt 指向的 " + previous + " 不可用，放弃回滚。");
            return false;
        }

        // This is a plain swap, so a second rollback would point back to the version that was
        // current before.
        File.WriteAllText(currentFile, previous);
        File.WriteAllText(previousFile, current);
        log.Write("指针已交换：current=" + previous + " · previous=" + current);
        return true;
    }

    /// <summary>
    /// Built from _stateDir, so it is valid only after Main has set that field.
    /// </summary>
    private static string FailureFile => Path.Combine(_stateDir, "failures.txt");

    private static int ReadFailures()
    {
        try
        {
            if (!File.Exists(FailureFile))
            {
                return 0;
            }

            // A missing file, an unreadable file or text that is not an integer all count as 0.
            return int.TryParse(File.ReadAllText(FailureFile).Trim(), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out var value)
                ? value
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static void WriteFailures(int value)
    {
        try
        {
            // Written in the invariant culture, the same culture ReadFailures parses with.
            File.WriteAllText(FailureFile, value.ToString(CultureInfo.InvariantCulture));
        }
        catch
        {
            // 计数写失败不影响主流程
        }
    }

    private static void ResetFailures()
    {
        try
        {
            if (File.Exists(FailureFile))
            {
                File.Delete(FailureFile);
            }
        }
        catch
        {
            // 删除失败不影响主流程
        }
    }

    /// <summary>
    /// Works even if the failure happened before _root was set, using the same LocalAppData
    /// fallback as ResolveRoot.
    /// </summary>
    private static void TryLogFatal(Exception ex)
    {
        try
        {
            var root = string.IsNullOrEmpty(_root)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvoLix")
                : _root;
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            new Log(Path.Combine(root, "logs", "stub.log")).Write($"致命异常：{ex}");
        }
        catch
        {
            // 记录失败不能影响退出码
        }
    }

    /// <summary>极简文件日志。</summary>
    private sealed class Log
    {
        private readonly string _path;
        /// <summary>
        /// The lock covers only this instance, so separate Log objects on the same path, such as
        /// the one in TryLogFatal, do not share it.
        /// </summary>
        private readonly object _gate = new();

        public Log(string path)
        {
            _path = path;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            }
            catch
            {
                // 目录创建失败时后续写入也会失败，这里静默
            }
        }

        public void Write(string message)
        {
            lock (_gate)
            {
                try
                {
                    // Opens and appends to the file on every call, with a local-time timestamp in
                    // front of each message.
                    File.AppendAllText(_path,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                }
                catch
                {
                    // 日志失败不影响主流程
                }
            }
        }
    }
}
