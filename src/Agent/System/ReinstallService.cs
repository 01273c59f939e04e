/*
 * Plans and runs a Windows reinstall or upgrade. GetReadiness checks the hardware against Windows
 * 11 requirements, and GetPlan adds free space on the system disk, the media list, any ISO in the
 * work folder and licence advice. StartDownload and StartIsoBuild check their input and hand a
 * runner to Enqueue. Enqueue runs the jobs one at a time behind a semaphore and records progress
 * in a locked job table that GetJob reads and CancelJob signals. LaunchUpgrade mounts the newest
 * ISO and starts its setup through a PowerShell script, and EjectIso dismounts an image.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Agent.Security;
using Microsoft.Win32;

namespace Agent.System;

/// <summary>
/// 重装 / 升级 Windows：硬件就绪检查、重装方案（工作目录、剩余空间、可下载介质、已有镜像、授权要点），
/// 介质下载与 ISO 生成任务（单串行通道，同 SpaceJobQueue），挂载镜像启动安装程序，弹出镜像。
/// 介质从哪里下载是设置项：%LocalAppData%\SysOptimizer\reinstall.json 的 Source（默认为空，不下载）。
/// </summary>
public sealed class ReinstallService
{
    /// <summary>
    /// ApproxMb drives the free-space estimate in GetPlan; FileName is both the local name in
    /// WorkDir and the last URL segment.
    /// </summary>
    private sealed record MediaItem(string Id, string Title, string Desc, string FileName, long ApproxMb);

    // 可下载的介质：地址 = 设置里的 Source + "/" + 文件名。安装文件包（zip）用于生成可启动 ISO。
    private static readonly MediaItem[] Media =
    {
        new("win11-iso", "Windows 11 原版镜像（ISO）", "多版本合一的安装镜像，可直接挂载升级或写入 U 盘", "Win11_x64.iso", 5800),
        new("win10-iso", "Windows 10 原版镜像（ISO）", "硬件不满足 Windows 11 要求时使用（22H2）", "Win10_22H2_x64.iso", 5700),
        new("win11-setup", "Windows 11 安装文件包（ZIP）", "解压后的安装文件，用于在本机生成可启动 ISO", "Win11_x64_setup.zip", 5900),
    };
    /// <summary>
    /// StartIsoBuild finds the zip through this id, so it must match an entry in Media.
    /// </summary>
    private const string SetupPackageId = "win11-setup";

    // 就地升级时安装程序需要系统盘至少留出约 20 GB（微软对 64 位系统升级的要求）。
    private const double UpgradeReserveGb = 20;

    /// <summary>
    /// Keys match case-insensitively; Args are passed to setup.exe, and Text appears in messages
    /// and in the operation log.
    /// </summary>
    private static readonly Dictionary<string, (string Args, string Text)> Modes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["upgrade"] = ("/auto upgrade /dynamicupdate disable", "保留文件和应用升级"),
        ["dataonly"] = ("/auto dataonly /dynamicupdate disable", "仅保留个人文件重装"),
        ["clean"] = ("/auto clean /dynamicupdate disable", "全新安装（不保留任何内容）"),
    };

    /// <summary>
    /// Tried first; otherwise oscdimg.exe is started by name and has to be found on the PATH.
    /// </summary>
    private const string OscdimgAdkPath =
        @"C:\Program Files (x86)\Windows Kits\10\Assessment and Deployment Kit\Deployment Tools\amd64\Oscdimg\oscdimg.exe";

    private readonly SystemInfoService _sys;

    public ReinstallService(SystemInfoService sys) => _sys = sys;

    private static string BaseDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysOptimizer");

    /// <summary>设置文件：{ "Source": "https://镜像服务器/目录" }。</summary>
    private static string SettingsPath => Path.Combine(BaseDir, "reinstall.json");

    /// <summary>下载与生成镜像的工作目录（在系统盘的 %LocalAppData% 下）。</summary>
    private static string WorkDir => Path.Combine(BaseDir, "reinstall");

    // —— 就绪检查 ——

    public ReloadReadiness GetReadiness() => GetReadiness(_sys.Get());

    /// <summary>
    /// Any check with status fail makes the machine unsupported; warn, used when a value cannot be
    /// read, does not.
    /// </summary>
    private static ReloadReadiness GetReadiness(SystemInfo info)
    {
        var checks = new List<ReloadCheck>
        {
            Environment.Is64BitOperatingSystem
                ? new("64 位系统", "ok", "当前为 64 位系统")
                : new("64 位系统", "fail", "Windows 11 只有 64 位版本，32 位系统只能装 Windows 10"),
            info.LogicalCores >= 2
                ? new("处理器", "ok", $"{info.Cpu}，{info.LogicalCores} 个逻辑核心")
                : new("处理器", info.LogicalCores <= 0 ? "warn" : "fail",
                    info.LogicalCores <= 0 ? "未能读取处理器信息" : $"{info.Cpu} 仅 {info.LogicalCores} 个核心，Windows 11 至少需要 2 核"),
            // 4 GB 内存报告出来常是 3.8 GB 左右（部分被硬件保留），按 3.5 GB 判定。
            info.RamGb >= 3.5
                ? new("内存", "ok", $"{info.RamGb:0.#} GB")
                : new("内存", info.RamGb <= 0 ? "warn" : "fail",
                    info.RamGb <= 0 ? "未能读取内存容量" : $"{info.RamGb:0.#} GB，Windows 11 至少需要 4 GB"),
            SystemDiskCheck(SystemDisk(info)),
            FirmwareCheck(),
            SecureBootCheck(),
            TpmCheck(),
        };
        // Example: a TPM 1.2 check fails, so the recommendation becomes Windows 10 even if every
        // other check is ok.
        bool supported = checks.All(c => c.Status != "fail");
        return new ReloadReadiness(
            Win11Supported: supported,
            CurrentOs: info.Os,
            RecommendedOs: supported ? "Windows 11" : "Windows 10",
            RecommendedEdition: LicenseService.EditionLabelOf(ReadEditionId()),
            Checks: checks);
    }

    /// <summary>
    /// The first disk whose name starts with C is taken as the system disk; if there is none the
    /// result is null, which the callers report as unreadable.
    /// </summary>
    private static DiskInfo? SystemDisk(SystemInfo info) =>
        info.Disks.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));

    private static ReloadCheck SystemDiskCheck(DiskInfo? disk)
    {
        if (disk is null) return new("系统盘容量", "warn", "未能读取系统盘容量");
        // Capacity is used plus free; e.g. 40.2 used and 19.5 free make 59.7 GB, which is below 64
        // and fails.
        double total = disk.UsedGb + disk.FreeGb;
        return total >= 64
            ? new("系统盘容量", "ok", $"{disk.Name} 共 {total:0.#} GB")
            : new("系统盘容量", "fail", $"{disk.Name} 共 {total:0.#} GB，Windows 11 至少需要 64 GB");
    }

    private static ReloadCheck FirmwareCheck()
    {
        // PEFirmwareType：1 = 传统 BIOS，2 = UEFI。
        var v = ReadDword(@"SYSTEM\CurrentControlSet\Control", "PEFirmwareType");
        // Any other value, including null when the key cannot be read, gives warn rather than
        // fail.
        return v switch
        {
            2 => new("UEFI 启动", "ok", "以 UEFI 方式启动"),
            1 => new("UEFI 启动", "fail", "以传统 BIOS 方式启动，Windows 11 需要 UEFI"),
            _ => new("UEFI 启动", "warn", "未能确认启动方式"),
        };
    }

    private static ReloadCheck SecureBootCheck()
    {
        var v = ReadDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        // Secure Boot only ever warns, so it never changes Win11Supported.
        return v switch
        {
            1 => new("安全启动", "ok", "已开启"),
            0 => new("安全启动", "warn", "支持但未开启，可在 BIOS/UEFI 设置里打开"),
            _ => new("安全启动", "warn", "未能确认（可能不支持安全启动）"),
        };
    }

    private static ReloadCheck TpmCheck()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftTpm",
                "SELECT SpecVersion, IsEnabled_InitialValue FROM Win32_Tpm");
            // Only the first TPM row is judged, since every branch inside returns.
            foreach (ManagementObject row in searcher.Get())
            {
                using (row)
                {
                    // SpecVersion 形如 "2.0, 0, 1.59"：取第一段为 TPM 版本。
                    var spec = (row["SpecVersion"]?.ToString() ?? "").Split(',')[0].Trim();
                    // A missing or non-bool IsEnabled_InitialValue counts as enabled.
                    bool enabled = row["IsEnabled_InitialValue"] is not bool b || b;
                    // Invariant culture makes the dot parse on every locale; e.g. "1.2, 2, 3"
                    // yields 1.2 and fails the check.
                    if (!double.TryParse(spec, global::System.Globalization.NumberStyles.Float,
                            global::System.Globalization.CultureInfo.InvariantCulture, out var ver))
                        return new("TPM", "warn", "未能读取 TPM 版本");
                    if (ver < 2) return new("TPM", "fail", $"TPM {spec}，Windows 11 需要 TPM 2.0");
                    return enabled ? new("TPM", "ok", $"TPM {spec}") : new("TPM", "warn", $"TPM {spec} 未启用，可在 BIOS/UEFI 设置里打开");
                }
            }
            // Reached when the query returns no rows.
            return new("TPM", "fail", "未检测到 TPM，Windows 11 需要 TPM 2.0");
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取 TPM 信息失败：" + ex.Message);
            // Errors become warn, so a TPM that cannot be read does not block Windows 11.
            return new("TPM", "warn", "未能读取 TPM（可能需要管理员权限）");
        }
    }

    private static int? ReadDword(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            // Only DWORD values come back as int; other types or a missing value give null.
            return k?.GetValue(name) is int v ? v : null;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"读取注册表 {key}\\{name} 失败：" + ex.Message);
            return null;
        }
    }

    private static string ReadEditionId()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or value gives an empty edition id, which is still passed to the
            // edition label lookup.
            return k?.GetValue("EditionID") as string ?? "";
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取系统版本失败：" + ex.Message);
            return "";
        }
    }

    // —— 方案 ——

    public ReinstallPlan GetPlan()
    {
        // System info is read once and shared by the readiness checks and the space calculation.
        var info = _sys.Get();
        var readiness = GetReadiness(info);
        var source = ReadSource();
        var options = Media.Select(m => ToOption(m, source)).ToList();
        var iso = FindExistingIso();

        // 工作目录在系统盘上；要留出升级所需的余量，再加上还没下载的最大一份介质。
        var disk = SystemDisk(info);
        double freeGb = disk?.FreeGb ?? 0;
        // Example: with both ISOs present and only the 5900 MB zip missing, the need is 20 +
        // 5900/1024 ≈ 25.8 GB; DefaultIfEmpty makes it 20 when everything is downloaded.
        double needGb = UpgradeReserveGb + options.Where(o => !o.Downloaded).Select(o => o.ApproxMb / 1024.0).DefaultIfEmpty(0).Max();
        bool spaceOk = freeGb >= needGb;

        var warnings = new List<string>();
        if (string.IsNullOrEmpty(source))
            warnings.Add($"未配置系统镜像下载源，暂不能下载：请在 {SettingsPath} 中填写 Source（镜像服务器地址）。");
        // When the disk cannot be read freeGb is 0, and since the need is at least 20 GB, space is
        // then always reported as short.
        if (!spaceOk)
            warnings.Add(disk is null
                ? "未能读取系统盘剩余空间，请确认至少留出 " + needGb.ToString("0.#") + " GB。"
                : $"系统盘剩余 {freeGb:0.#} GB，不足所需的 {needGb:0.#} GB（下载介质 + 升级余量），请先清理空间。");
        if (!readiness.Win11Supported)
            warnings.Add("这台电脑不满足 Windows 11 的硬件要求，建议使用 Windows 10 镜像。");
        // Warns only when there is neither an ISO nor any downloaded media file.
        if (iso.Length == 0 && options.All(o => !o.Downloaded))
            warnings.Add("工作目录里还没有安装介质，请先下载镜像或生成 ISO。");

        var license = new LicenseService().GetReinstallAdvice();
        return new ReinstallPlan(
            WorkDir: WorkDir,
            FreeGb: Math.Round(freeGb, 1),
            SpaceOk: spaceOk,
            CurrentOs: readiness.CurrentOs,
            RecommendedOs: readiness.RecommendedOs,
            Options: options,
            ExistingIso: iso,
            Warnings: warnings,
            LicenseChannel: license.Channel,
            LicenseChannelText: license.ChannelText,
            LicenseEditionHint: license.TargetEditionHint,
            LicenseTips: license.Tips);
    }

    private static ReinstallOption ToOption(MediaItem m, string source)
    {
        var local = Path.Combine(WorkDir, m.FileName);
        // A trailing slash on the source is dropped so there is no double slash, and the file name
        // is URL-escaped.
        var url = string.IsNullOrEmpty(source) ? "" : source.TrimEnd('/') + "/" + Uri.EscapeDataString(m.FileName);
        // Downloaded means the file exists in WorkDir at the time of the call; a partial download
        // still carries the .part suffix and does not count.
        return new ReinstallOption(m.Id, m.Title, m.Desc, url, m.FileName, m.ApproxMb, File.Exists(local), local);
    }

    /// <summary>工作目录里最新的 .iso（下载的或生成的）；没有则为空串。</summary>
    private static string FindExistingIso()
    {
        if (!Directory.Exists(WorkDir)) return "";
        // Picks the newest file by last write time, so a freshly built ISO wins over an older
        // download.
        return new DirectoryInfo(WorkDir).GetFiles("*.iso")
            .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault() ?? "";
    }

    /// <summary>设置里的下载源；未配置、读不了或不是 http(s) 地址时为空串。</summary>
    private static string ReadSource()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return "";
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var s = doc.RootElement.TryGetProperty("Source", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
            // Only absolute http or https URLs are accepted; anything else reads as unconfigured,
            // which blocks downloads.
            return Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? s : "";
        }
        catch (Exception ex)
        {
            AppLog.Warn("读取重装设置失败：" + ex.Message);
            return "";
        }
    }

    // —— 下载与生成镜像 ——

    public (bool ok, object result) StartDownload(string optionId)
    {
        // Ids compare case-insensitively.
        var item = Media.FirstOrDefault(m => string.Equals(m.Id, optionId, StringComparison.OrdinalIgnoreCase));
        if (item is null) return (false, new { ok = false, message = $"未知的下载项：{optionId}" });
        var source = ReadSource();
        // The source is read again here, so a changed settings file takes effect without a
        // restart.
        if (string.IsNullOrEmpty(source))
            return (false, new { ok = false, message = $"未配置系统镜像下载源，已拒绝下载。请在 {SettingsPath} 中填写 Source（镜像服务器地址）后重试。" });

        var opt = ToOption(item, source);
        // Returns the job id at once; the download itself runs later on the job queue.
        var id = Enqueue("download", (ct, progress) => DownloadAsync(opt.Url, opt.LocalPath, ct, progress));
        AppLog.Info($"重装介质下载任务 {id}：{opt.Url} → {opt.LocalPath}");
        return (true, new { ok = true, jobId = id, option = opt.Id, path = opt.LocalPath });
    }

    public (bool ok, object result) StartIsoBuild()
    {
        var zip = Path.Combine(WorkDir, Media.First(m => m.Id == SetupPackageId).FileName);
        if (!File.Exists(zip))
            return (false, new { ok = false, message = "请先下载「Windows 11 安装文件包（ZIP）」，再生成 ISO。" });
        // The ISO is written next to the zip with the same base name.
        var iso = Path.ChangeExtension(zip, ".iso");
        var id = Enqueue("iso", (ct, progress) => BuildIsoAsync(zip, iso, ct, progress));
        AppLog.Info($"生成 ISO 任务 {id}：{zip} → {iso}");
        return (true, new { ok = true, jobId = id, path = iso });
    }

    private static async Task<string> DownloadAsync(string url, string dest, CancellationToken ct, IProgress<(int, string)> progress)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var part = dest + ".part";
        try
        {
            // No client timeout is set; a long download is bounded only by cancellation through
            // ct.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"下载源返回 {(int)resp.StatusCode} {resp.ReasonPhrase}");
            // Null when the server sends no Content-Length; progress then stays at 0 and only the
            // byte count is shown.
            long? total = resp.Content.Headers.ContentLength;
            long done = 0;
            int lastPct = -1;
            var buf = new byte[81920];
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // 不知道总大小时只报已下载量，进度停在 0。
                    int pct = total > 0 ? (int)(done * 99 / total.Value) : 0;
                    // Scaling by 99 keeps the running value below 100, which is set only when the
                    // job finishes; e.g. 2.9 of 5.8 GB reports 49. Reports go out only on a change
                    // of percent, or on every chunk when the size is unknown.
                    if (pct != lastPct || total is null)
                    {
                        lastPct = pct;
                        progress.Report((pct, $"下载中 {done / 1048576.0:0.0}" + (total > 0 ? $" / {total.Value / 1048576.0:0.0} MB" : " MB")));
                    }
                }
            }
            // A body shorter or longer than the declared length is rejected, and the finally block
            // deletes the .part file.
            if (total is not null && done != total)
                throw new InvalidOperationException($"下载不完整：收到 {done} 字节，应为 {total} 字节");
            // Writing to .part first means dest appears only once the download is complete;
            // overwrite replaces an older copy.
            File.Move(part, dest, overwrite: true);
            return dest;
        }
        finally
        {
            // 取消或失败时不留半截文件。
            if (File.Exists(part)) File.Delete(part);
        }
    }

    private static async Task<string> BuildIsoAsync(string zip, string iso, CancellationToken ct, IProgress<(int, string)> progress)
    {
        var media = Path.Combine(WorkDir, "media");
        // A media folder left from an earlier build is removed so that old files do not end up in
        // the new ISO.
        if (Directory.Exists(media)) Directory.Delete(media, true);
        Directory.CreateDirectory(media);
        // The trailing separator makes the prefix check exact; without it a sibling folder such as
        // media2 would also match.
        var root = Path.GetFullPath(media) + Path.DirectorySeparatorChar;

        // 第一步（0–40%）：解压安装文件包。
        using (var archive = ZipFile.OpenRead(zip))
        {
            var entries = archive.Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                // Cancellation is checked between entries, so a large file finishes extracting
                // before the job stops.
                ct.ThrowIfCancellationRequested();
                var e = entries[i];
                // Each entry's path is resolved and must stay inside the media folder; a name like
                // ../x resolves elsewhere and stops the build.
                var target = Path.GetFullPath(Path.Combine(media, e.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("安装文件包含有越界路径：" + e.FullName);
                // Names ending in a slash are directory entries and only create the folder.
                if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, true);
                // Extraction maps to 0–40%; e.g. entry 50 of 200 reports 10.
                progress.Report(((i + 1) * 40 / entries.Count, $"解压安装文件（{i + 1}/{entries.Count}）"));
            }
        }
        // setup.exe at the root is taken as the sign of a valid installer; LaunchUpgrade later
        // starts it from the mounted image.
        if (!File.Exists(Path.Combine(media, "setup.exe")))
            throw new InvalidOperationException("安装文件包里没有 setup.exe，不是有效的 Windows 安装文件");

        // 第二步（40–100%）：oscdimg 打包成可启动 ISO（BIOS 与 UEFI 双引导）。
        var args = new StringBuilder("-m -o -u2 -udfver102 ");
        var etfs = Path.Combine(media, "boot", "etfsboot.com");
        var efi = Path.Combine(media, "efi", "microsoft", "boot", "efisys.bin");
        // With both boot files the ISO gets BIOS and UEFI boot entries, with only etfsboot.com it
        // boots from BIOS only, and with neither no boot option is added.
        if (File.Exists(etfs) && File.Exists(efi)) args.Append($"-bootdata:2#p0,e,b\"{etfs}\"#pEF,e,b\"{efi}\" ");
        else if (File.Exists(etfs)) args.Append($"-b\"{etfs}\" ");
        // Paths are quoted so spaces in the profile path do not split the arguments.
        args.Append($"\"{media}\" \"{iso}\"");

        var exe = File.Exists(OscdimgAdkPath) ? OscdimgAdkPath : "oscdimg.exe";
        var psi = new ProcessStartInfo(exe, args.ToString())
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        progress.Report((40, "生成 ISO…"));
        Process p;
        // Process.Start throws when the executable cannot be found, which is reported as a missing
        // ADK tool.
        try { p = Process.Start(psi)!; }
        catch (Exception ex) { throw new InvalidOperationException("未找到 oscdimg.exe（Windows ADK 部署工具），无法生成 ISO：" + ex.Message); }
        using (p)
        {
            var lastLine = "";
            // Runs for lines from both streams; lastLine keeps the latest non-blank line for the
            // failure message.
            void OnLine(string? line)
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                lastLine = line.Trim();
                // oscdimg 以 "NN% complete" 报告进度。
                var m = Regex.Match(line, @"(\d{1,3})% complete");
                // oscdimg's percent maps to 40–99; e.g. "50% complete" reports 40 + 50*59/100 =
                // 69.
                if (m.Success) progress.Report((40 + Math.Min(100, int.Parse(m.Groups[1].Value)) * 59 / 100, "生成 ISO…"));
            }
            p.OutputDataReceived += (_, e) => OnLine(e.Data);
            p.ErrorDataReceived += (_, e) => OnLine(e.Data);
            // Both streams are read asynchronously so that a full pipe buffer cannot stall the
            // tool.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // On cancellation the process tree is killed and the partial ISO deleted before the
            // cancellation propagates, so the job ends as Canceled.
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch { /*忽略*/ }
                try { if (File.Exists(iso)) File.Delete(iso); } catch { /*忽略*/ }
                throw;
            }
            // A non-zero exit code deletes any partial ISO and reports the last line the tool
            // printed.
            if (p.ExitCode != 0)
            {
                try { if (File.Exists(iso)) File.Delete(iso); } catch { /*忽略*/ }
                throw new InvalidOperationException($"oscdimg 退出码 {p.ExitCode}：{lastLine}");
            }
        }
        // 解压出的安装文件已打进 ISO，删掉以腾出空间。
        try { Directory.Delete(media, true); } catch (Exception ex) { AppLog.Warn("删除临时安装文件失败：" + ex.Message); }
        return iso;
    }

    // —— 任务通道（与 SpaceJobQueue 同一套：单串行、可取消、快照轮询）——

    private sealed class JobEntry
    {
        public JobEntry(Guid id, string kind, DateTime startedAt) { Id = id; Kind = kind; StartedAt = startedAt; }
        public Guid Id { get; }
        public string Kind { get; }
        public DateTime StartedAt { get; }
        /// <summary>
        /// These fields change only under _sync, through Update, Finish or CancelJob; Snapshot
        /// copies them out for callers.
        /// </summary>
        public SpaceJobState State { get; set; }
        public int Percent { get; set; }
        public string Phase { get; set; } = "";
        public string ArtifactPath { get; set; } = "";
        public string Error { get; set; } = "";
        public DateTime? FinishedAt { get; set; }
        /// <summary>
        /// Null until the job starts running, so cancelling a queued job has no token to signal.
        /// </summary>
        public CancellationTokenSource? Cts { get; set; }

        public ReinstallJobSnapshot Snapshot() => new(Id, State, Percent, Phase, Kind, ArtifactPath, Error, StartedAt, FinishedAt);
    }

    /// <summary>
    /// A single permit means at most one download or build runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Finished jobs are not removed here, so GetJob can still report them.
    /// </summary>
    private readonly Dictionary<Guid, JobEntry> _jobs = new();
    private readonly object _sync = new();

    private Guid Enqueue(string kind, Func<CancellationToken, IProgress<(int percent, string phase)>, Task<string>> runner)
    {
        var id = Guid.NewGuid();
        // The entry is added before the worker starts, so GetJob and CancelJob can see the job at
        // once.
        lock (_sync) _jobs[id] = new JobEntry(id, kind, DateTime.Now);
        _ = Task.Run(async () =>
        {
            // The caller already has the id; this background task waits here for the single slot.
            await _gate.WaitAsync();
            try
            {
                CancellationTokenSource cts;
                lock (_sync)
                {
                    // 排队时已被取消的任务直接跳过。
                    if (!_jobs.TryGetValue(id, out var e) || IsFinished(e.State)) return;
                    cts = new CancellationTokenSource();
                    e.Cts = cts;
                    e.State = SpaceJobState.Running;
                    e.Phase = "准备中…";
                }
                // Progress<T> posts its callbacks asynchronously, so a report can arrive after the
                // job has finished; the IsFinished check stops it from overwriting the final
                // state.
                var progress = new Progress<(int percent, string phase)>(p => Update(id, e =>
                {
                    // 终态后迟到的进度不再覆盖。
                    if (IsFinished(e.State)) return;
                    e.Percent = p.percent;
                    e.Phase = p.phase;
                }));
                var artifact = await runner(cts.Token, progress);
                // On success the percent becomes 100 and the artifact path returned by the runner
                // is stored.
                Update(id, e => { e.ArtifactPath = artifact; Finish(e, SpaceJobState.Done, 100, "完成"); });
            }
            catch (OperationCanceledException)
            {
                // Keeps the last reported percent so the snapshot shows how far the job got.
                Update(id, e => Finish(e, SpaceJobState.Canceled, e.Percent, "已取消"));
            }
            catch (Exception ex)
            {
                AppLog.Error($"重装任务 {id} 失败", ex);
                Update(id, e => { e.Error = ex.Message; Finish(e, SpaceJobState.Failed, e.Percent, "失败：" + ex.Message); });
            }
            finally
            {
                // Released on every path so the next queued job can start.
                _gate.Release();
            }
        });
        return id;
    }

    private static bool IsFinished(SpaceJobState s) => s is SpaceJobState.Done or SpaceJobState.Failed or SpaceJobState.Canceled;

    private static void Finish(JobEntry e, SpaceJobState state, int percent, string phase)
    {
        e.State = state;
        e.Percent = percent;
        e.Phase = phase;
        // ??= keeps the first finish time if Finish runs again.
        e.FinishedAt ??= DateTime.Now;
    }

    private void Update(Guid id, Action<JobEntry> change)
    {
        lock (_sync)
        {
            if (_jobs.TryGetValue(id, out var e)) change(e);
        }
    }

    public ReinstallJobSnapshot? GetJob(Guid id)
    {
        lock (_sync) return _jobs.TryGetValue(id, out var e) ? e.Snapshot() : null;
    }

    public bool CancelJob(Guid id)
    {
        lock (_sync)
        {
            // Unknown or already finished jobs return false.
            if (!_jobs.TryGetValue(id, out var e) || IsFinished(e.State)) return false;
            // 运行中的任务只发出取消信号，由任务本身收尾为 Canceled；排队中的直接标记。
            e.Cts?.Cancel();
            // A running job stays Running until its runner sees the token and the worker marks it
            // Canceled.
            if (e.State == SpaceJobState.Pending) Finish(e, SpaceJobState.Canceled, 0, "已取消");
            return true;
        }
    }

    // —— 启动安装 / 弹出镜像 ——

    public (bool ok, object result) LaunchUpgrade(string mode, bool dryRun)
    {
        // A null mode is treated as an empty string and rejected.
        if (!Modes.TryGetValue(mode ?? "", out var m))
            return (false, new { ok = false, message = $"未知的安装方式：{mode}（可选 {string.Join(" / ", Modes.Keys)}）" });
        // Always uses the newest ISO in the work folder.
        var iso = FindExistingIso();
        if (iso.Length == 0)
            return (false, new { ok = false, message = "工作目录里没有系统镜像（ISO），请先下载镜像或生成 ISO。" });

        // 挂载镜像（已挂载则沿用原盘符），从镜像盘启动安装程序（它会自行请求管理员权限）。
        var script = "$ErrorActionPreference = 'Stop'\n"
                     + $"$p = '{iso.Replace("'", "''")}'\n"
                     + "$letter = (Mount-DiskImage -ImagePath $p -PassThru | Get-Volume).DriveLetter\n"
                     + $"Start-Process -FilePath ($letter + ':\\setup.exe') -ArgumentList '{m.Args}'\n"
                     + "$letter\n";
        // Single quotes in the path are doubled to fit the single-quoted PowerShell string. The
        // script's last line prints the drive letter, which becomes the output read below. The
        // split lines are only returned to the caller for display.
        var commands = script.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // A dry run returns the planned commands without starting PowerShell.
        if (dryRun)
            return (true, new { ok = true, dryRun, mode, iso, commands,
                message = $"预演（未执行）：将挂载 {iso}，再以「{m.Text}」方式运行镜像盘上的 setup.exe {m.Args}" });

        var (code, output, error) = RunPowerShell(script);
        var drive = output.Trim();
        // Empty output means no drive letter was printed, which counts as failure even with exit
        // code 0.
        if (code != 0 || drive.Length == 0)
            return (false, new { ok = false, dryRun, mode, iso, commands, message = "启动安装程序失败：" + FirstLine(error, code) });
        // Recorded in the operation log as not reversible.
        OperationLogService.Log("重装系统", $"以「{m.Text}」方式从 {iso}（{drive}:）启动 Windows 安装程序", reversible: false);
        return (true, new { ok = true, dryRun, mode, iso, drive = drive + ":", commands,
            message = $"已挂载到 {drive}: 并启动安装程序（{m.Text}），请按安装向导完成，期间电脑会重启数次。" });
    }

    public (bool ok, string message) EjectIso(string isoPath)
    {
        if (string.IsNullOrWhiteSpace(isoPath)) return (false, "未指定要弹出的镜像");
        // Same quote doubling as LaunchUpgrade; the dismount counts as done only on exit code 0.
        var (code, _, error) = RunPowerShell("$ErrorActionPreference = 'Stop'\n"
            + $"$p = '{isoPath.Replace("'", "''")}'\nDismount-DiskImage -ImagePath $p\n");
        return code == 0 ? (true, "已弹出镜像：" + isoPath) : (false, "弹出失败：" + FirstLine(error, code));
    }

    /// <summary>
    /// Returns the first non-blank line of stderr, or the exit code when stderr has none.
    /// </summary>
    private static string FirstLine(string text, int code) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? $"PowerShell 退出码 {code}";

    /// <summary>隐藏执行 PowerShell 脚本（Base64 编码传参，UTF-8 输出，60 秒超时），返回退出码与输出。</summary>
    private static (int code, string output, string error) RunPowerShell(string script)
    {
        try
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no quoting on the command line.
            var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell.exe")
            {
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + enc,
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi)!;
            // stderr is drained in the background while stdout is read to its end, so neither pipe
            // fills up and blocks the child.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            // On timeout the process tree is killed and -1 is returned with a timeout message.
            if (!p.WaitForExit(60000)) { try { p.Kill(true); } catch { /*忽略*/ } return (-1, output, "PowerShell 超时"); }
            return (p.ExitCode, output, err.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            AppLog.Warn("运行 PowerShell 失败：" + ex.Message);
            // A failure to start also gives -1, with the exception text as the error.
            return (-1, "", ex.Message);
        }
    }
}
