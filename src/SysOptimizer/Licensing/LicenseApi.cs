/*
 * Checks pasted license text and installs it. Empty, unverifiable, expired or non-enterprise text
 * is rejected before anything is written to disk. Accepted text is written atomically to the
 * configured license path, the runtime is pointed at that path and reloaded, and every result
 * carries the runtime's state and remaining quota, with -1 meaning unlimited; on rejection these
 * are still the values from before the import.
 */
using Agent.Security;
namespace SysOptimizer.Licensing;

public static class LicenseApi
{
    /// <summary>导入授权文件；校验通过才落盘并立即生效。</summary>
    public static LicenseImportResult Import(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new(false, "EMPTY", "请先粘贴厂商提供的授权文件内容。",
                       LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);

        // 按本机当前日期校验
        var today = DateOnly.FromDateTime(DateTime.Now);
        var (ok, info, reason) = LicenseRuntime.Verify(text.Trim(), today);
        if (!ok || info is null)
            return new(false, "INVALID", reason, LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);
        // Verify leaves expiry to its callers, so it is compared here against the same local date.
        if (info.Expires < today)
            return new(false, "EXPIRED", $"这份授权已于 {info.Expires:yyyy-MM-dd} 到期，请向厂商续期。",
                       LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);

        if (info.Edition != Edition.Enterprise)
            return new(false, "EDITION_MISMATCH",
                       $"这是 {info.Edition} 款授权文件，当前安装的是 企业款，请安装对应版本或联系厂商换发。",
                       LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);

        try
        {
            var dir = Path.GetDirectoryName(LicenseRuntime.LicenseFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written as UTF-8 without a byte-order mark and holds exactly the trimmed
            // text that was verified.
            AtomicFile.WriteAllText(LicenseRuntime.LicenseFilePath, text.Trim(), new System.Text.UTF8Encoding(false));
            // Later reloads read the standard path, so a license.lic previously found beside the
            // executable stops being used.
            LicenseRuntime.SetExistingLicensePath(LicenseRuntime.LicenseFilePath);
            LicenseRuntime.Reload();
            // Success only means the file was written and reloaded; the reported State can still
            // be something other than Licensed, such as QuotaExhausted when this serial's usage
            // already reaches its quota.
            return new(true, "OK", LicenseRuntime.Message,
                       LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);
        }
        catch (Exception ex)
        {
            return new(false, "WRITE_FAILED", "授权文件写入失败：" + ex.Message,
                       LicenseRuntime.State.ToString(), LicenseRuntime.QuotaLeft == int.MaxValue ? -1 : LicenseRuntime.QuotaLeft);
        }
    }
}
