/*
 * Serves a multi-machine summary JSON produced outside the agent. It looks in the directory named
 * by SYSOPT_FLEET_DIR, or in the fleet folder under the app base directory when that variable is
 * blank, and reads fleet-summary.json from there. A missing file gives 200 with available=false
 * and setup guidance; a file that cannot be read or parsed gives 500.
 */
using Agent.System;
using Agent.Security;
using Agent.App.Bootstrap;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

namespace Agent.App.Endpoints;

public static class FleetEndpoints {
    public static void MapFleetEndpoints(this WebApplication app, AppServices s) {
            app.MapGet("/api/fleet/summary", () => {
                string root = Environment.GetEnvironmentVariable("SYSOPT_FLEET_DIR");
                if (string.IsNullOrWhiteSpace(root))
                    root = global::System.IO.Path.Combine(AppContext.BaseDirectory, "fleet");
                string path = global::System.IO.Path.Combine(root, "fleet-summary.json");
                if (!global::System.IO.File.Exists(path))
                    return Results.Ok(new { available = false, path,
                        message = "还没有多机汇总数据。请先用 tools/fleet-report.py 汇总各机器报告，把 fleet-summary.json 放到程序目录的 fleet 子目录，或设置环境变量 SYSOPT_FLEET_DIR 指向汇总目录。" });
                try {
                    string json = global::System.IO.File.ReadAllText(path, global::System.Text.Encoding.UTF8);
                    // Parsing before sending makes malformed JSON land in the catch below instead
                    // of reaching the client. GetRawText then returns the root element's text.
                    using var doc = global::System.Text.Json.JsonDocument.Parse(json);
                    return Results.Text(doc.RootElement.GetRawText(), "application/json; charset=utf-8", global::System.Text.Encoding.UTF8);
                } catch (Exception ex) {
                    AppLog.Warn("读取多机汇总失败：" + ex.Message);
                    return Results.Json(new { available = false, path, message = "汇总文件无法解析：" + ex.Message }, statusCode: 500);
                }
            });
    }
}
