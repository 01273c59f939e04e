using System.IO;
using System.Text.Json.Serialization;
using Agent.Security;

namespace Agent.System;

/// <summary>一个可备份的数据源定义（对应一个功能区的一类可清理内容）。</summary>
public sealed record BackupSource(string Name, string Path, long SizeBytes, string DisplaySize);
