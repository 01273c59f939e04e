/*
 * Runs the agent's tray icon, whose context menu opens the local console in the default browser,
 * toggles autostart and starts exit. Exit is a hand-off between two threads. ExitApp on the UI
 * thread reads the job counter and waits on a pool thread, for at most DrainTimeout, for the jobs
 * to finish. It then posts back through the SynchronizationContext captured in the constructor,
 * either to stop the host or, if jobs are still running, to ask the user whether to force exit.
 * The _exiting flag and the disabled menu item keep out a second exit request while one is
 * pending.
 */
using System.Diagnostics;
using Agent.Security;
using Agent.Core;
using Agent.System;

namespace Agent.App;

public sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Used as the initial tooltip and put back when the user declines a forced exit.
    /// </summary>
    private const string TrayText = "系统优化工具（本机代理）";
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _autostart;
    private readonly ToolStripMenuItem _exit;
    /// <summary>
    /// Both delegates are optional: with no job counter exit never waits, and with no stop action
    /// exit only hides the icon.
    /// </summary>
    private readonly Func<int>? _activeJobs;
    private readonly Action? _stopHost;
    // 退出动作必须回到 WinForms 创建出来的那条 UI 线程。
    // 等待后台任务在线程池线程上进行，直接写 _icon.Visible 或弹 MessageBox 会失败，
    // 而这两处写在 finally 里，失败了 NotifyIcon 就会残留在托盘里没人清理。
    private readonly SynchronizationContext? _ui;
    /// <summary>最长等多久任务收尾。</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Stays set from the first exit click until the host stops or the user declines, so repeated
    /// clicks during the wait are ignored.
    /// </summary>
    private bool _exiting;

    /// <param name="activeJobs">还有多少后台任务没做完；传得进来才有"先让它们做完"。</param>
    /// <param name="stopHost">真正该做的收尾：停掉宿主。</param>
    public TrayContext(Func<int>? activeJobs = null, Action? stopHost = null)
    {
        _activeJobs = activeJobs;
        _stopHost = stopHost;
        // Captured before any control is created, from the constructing thread, which is where the
        // exit callbacks will later be posted.
        _ui = CaptureUiContext();
        var menu = new ContextMenuStrip();
        menu.Items.Add("打开控制台", null, (_, _) => OpenConsole());
        _autostart = new ToolStripMenuItem("开机自启：未知", null, (_, _) => ToggleAutostart());
        menu.Items.Add(_autostart);
        menu.Items.Add(new ToolStripSeparator());
        _exit = new ToolStripMenuItem("退出", null, (_, _) => ExitApp());
        menu.Items.Add(_exit);

        _icon = new NotifyIcon
        {
            Icon = global::System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "SysOptimizer.exe") ?? global::System.Drawing.SystemIcons.Shield,
            Text = TrayText,
            Visible = true,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => OpenConsole();
        RefreshAutostartLabel();
    }

    // 退出流程要回到托盘创建线程；当前线程没有 SynchronizationContext 时，
    // 主动装一个 WindowsFormsSynchronizationContext。
    private static SynchronizationContext? CaptureUiContext()
    {
        if (SynchronizationContext.Current is not null) return SynchronizationContext.Current;
        try
        {
            var ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            return ctx;
        }
        catch { return null; }   // 拿不到就按调用线程直接走
    }

    private void RefreshAutostartLabel() =>
        _autostart.Text = "开机自启：" + (AutostartService.IsEnabled() ? "已开启" : "已关闭");

    private void ToggleAutostart() { AutostartService.Toggle(); RefreshAutostartLabel(); }
    private static void OpenConsole() => Process.Start(new ProcessStartInfo("http://127.0.0.1:8787") { UseShellExecute = true });

    private void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        _exit.Enabled = false;
        _icon.Text = "正在安全退出…";

        // A counter that throws reads as zero, so exit then proceeds at once without waiting.
        var active = SafeActiveCount();
        // 没有后台任务就直接收尾。
        if (active <= 0) { StopHostAndFinish(); return; }

        _icon.ShowBalloonTip(3000, "正在安全退出",
            $"还有 {active} 个后台任务在执行，等它们完成后再退出（最多 {(int)DrainTimeout.TotalSeconds} 秒）。",
            ToolTipIcon.Info);

        // 等任务清零，超时仍没跑完就弹窗等用户选。
        _ = Task.Run(() => {
            // Waiting happens on a pool thread so the message loop keeps running; the result of
            // WaitForIdle alone decides between stopping and asking.
            var drained = _activeJobs == null ||
                JobDrain.WaitForIdle(new[] { _activeJobs }, DrainTimeout);
            OnUiThread(() => {
                if (drained) { StopHostAndFinish(); return; }
                // Declining resets the flag, the menu item and the tooltip, so exit can be tried
                // again later.
                if (ConfirmForceExit())
                {
                    AppLog.Warn("用户在仍有后台任务时选择强制退出：未完成任务可能残留半途状态");
                    StopHostAndFinish();
                }
                else
                {
                    _exiting = false;
                    _exit.Enabled = true;
                    _icon.Text = TrayText;
                }
            });
        });
    }

    /// <summary>任务没做完时退出的明确确认：默认按钮是「否」，误按 Enter 不会强制退出。</summary>
    private bool ConfirmForceExit() => MessageBox.Show(
        "还有后台任务没有完成（可能是清理、回退或备份清除）。\n\n" +
        "现在退出会中断它：已经移走的文件不会被自动还原，未完成的条目需要重新执行一次。\n\n" +
        "建议等它跑完再退出。是否仍然立即退出？",
        "系统优化工具", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
        == DialogResult.Yes;

    private int SafeActiveCount()
    {
        if (_activeJobs == null) return 0;
        try { return _activeJobs(); } catch { return 0; }
    }

    private void StopHostAndFinish()
    {
        // The icon is hidden first, so it leaves the tray even when stopping the host throws and
        // the process ends through Environment.Exit.
        try { _icon.Visible = false; } catch { }
        try { _stopHost?.Invoke(); }
        catch (Exception ex)
        {
            // 兜底：收尾自己又抛错时，宁可硬退出也不能让进程继续活着。
            AppLog.Error("请求宿主停机失败，退回强制退出", ex);
            Environment.Exit(0);
        }
    }

    /// <summary>把动作投回托盘菜单创建线程；没拿到 SynchronizationContext 就按调用线程直接跑。</summary>
    private void OnUiThread(Action action)
    {
        var ctx = _ui;
        if (ctx == null) { action(); return; }
        // Post queues the action asynchronously; if posting itself throws, the action runs on the
        // caller, which during exit is the pool thread.
        try { ctx.Post(_ => action(), null); }
        catch { action(); }   // 投递失败就直接在调用线程执行
    }
}
