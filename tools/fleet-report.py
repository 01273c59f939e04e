#!/usr/bin/env python3
"""汇总多台机器的健康报告，写出 fleet-summary.json（GET /api/fleet/summary 读的文件）。

Usage: python3 tools/fleet-report.py <reports-folder> [<out-folder>]

Reads every *.html in the reports folder that carries the fleet-data block (FleetReportBuilder),
keeps the newest report per machine (by its generatedAt, else by file time), and adds the rows of
the history CSV files in <reports-folder>/_history (FleetHistory) by their machine column.
The out folder defaults to the reports folder.
"""
import csv, glob, json, os, re, sys, time

# The same match as HealthWatchService.ExtractFleetJson: the first "fleet-data", the end of its
# tag, then the text up to </script>.
BLOCK = re.compile(r"fleet-data[^>]*>(.*?)</script>", re.I | re.S)


def read_report(path):
    with open(path, encoding="utf-8-sig", errors="replace") as f:
        m = BLOCK.search(f.read())
    if not m:
        return None
    try:
        data = json.loads(m.group(1))
    except ValueError:
        print(f"跳过：{path} 的内嵌数据无法解析", file=sys.stderr)
        return None
    return data if isinstance(data, dict) else None


def number(s):
    try:
        return float(s) if "." in s else int(s)
    except (TypeError, ValueError):
        return None


def read_history(folder):
    rows = {}
    for path in sorted(glob.glob(os.path.join(folder, "_history", "*.csv"))):
        with open(path, encoding="utf-8-sig", newline="") as f:
            for row in csv.DictReader(f):
                for k in ("freeGb", "totalGb", "score"):
                    row[k] = number(row.get(k))
                rows.setdefault(row.get("machine") or "", []).append(row)
    return rows


def main(argv):
    if len(argv) not in (2, 3):
        print("用法：python3 tools/fleet-report.py <报告目录> [<输出目录>]", file=sys.stderr)
        return 2
    src = argv[1]
    out = argv[2] if len(argv) == 3 else src
    if not os.path.isdir(src):
        print(f"报告目录不存在：{src}", file=sys.stderr)
        return 1

    newest = {}
    for path in glob.glob(os.path.join(src, "*.html")):
        data = read_report(path)
        if data is None:
            continue
        key = (str(data.get("generatedAt") or ""), os.path.getmtime(path))
        machine = str(data.get("machine") or "")
        if machine not in newest or key > newest[machine][0]:
            newest[machine] = (key, data)
    if not newest:
        print(f"没有找到含 fleet-data 的报告：{src}", file=sys.stderr)
        return 1

    history = read_history(src)
    machines = [dict(data, history=history.get(m, [])) for m, (_, data) in sorted(newest.items())]
    summary = {"generatedAt": time.strftime("%Y-%m-%d %H:%M:%S"), "machines": machines}

    os.makedirs(out, exist_ok=True)
    target = os.path.join(out, "fleet-summary.json")
    with open(target, "w", encoding="utf-8") as f:
        json.dump(summary, f, ensure_ascii=False, indent=2)
    print(f"汇总已生成：{os.path.abspath(target)}（{len(machines)} 台机器）")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
