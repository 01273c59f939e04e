namespace Agent.System;

/// <summary>一次清理的结果。<paramref name="FreedBytes"/>=实际释放的总字节数；<paramref name="FreedLabels"/>=成功释放的分类标签（按清理顺序）；<paramref name="RecycleBinBytes"/>=清空前回收站大小（未尝试清空则为 0）；<paramref name="Skipped"/>=删除失败被跳过的项数（多为文件被系统/其它程序占用）；<paramref name="BackedUpBytes"/>=备份模式下移入备份的字节数。</summary>
public sealed record CleanupResult(long FreedBytes, IReadOnlyList<string> FreedLabels, long RecycleBinBytes, bool RecycleBinCleared, int Skipped = 0, long BackedUpBytes = 0);
