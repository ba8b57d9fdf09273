/*
 * Works out where setup writes and whether each drive has room, and builds messages about disk
 * space and failures. Check totals the reserved bytes per drive root and throws a readable
 * IOException for the first drive that falls short. Failure turns an exception into multi-line
 * text. Its first line carries the failed-step prefix that the progress form and the error
 * reporter look for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

static class SetupStorage {
    internal const long MiB = 1048576L;
    /// <summary>
    /// Returns the nearest existing ancestor of the target's parent, so D:\Apps\ShallowSeaControl
    /// gives D:\ when D:\Apps does not exist. An empty target gives the temp folder. Any symbolic
    /// link or junction up to the root is rejected.
    /// </summary>
    internal static string WorkspaceParent(string target) {
        if (String.IsNullOrEmpty(target)) return Path.GetTempPath();
        DirectoryInfo directory = Directory.GetParent(Path.GetFullPath(target));
        while (directory != null && !directory.Exists) directory = directory.Parent;
        if (directory == null) throw new IOException("安装盘不存在或尚未连接，请重新选择安装位置。");
        for (DirectoryInfo node = directory; node != null; node = node.Parent) {
            if ((node.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("安装暂存目录不能使用符号链接或目录联接。");
        }
        return directory.FullName;
    }
    internal static long Available(string path) {
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
        if (!drive.IsReady) throw new IOException("磁盘 " + drive.Name + " 尚未就绪。");
        return drive.AvailableFreeSpace;
    }
    /// <summary>
    /// Sizes from 1 GiB up show two decimals in GB, so 1.5 GiB gives "1.50 GB". Smaller sizes round
    /// up to whole MB, so 1,500,000 bytes gives "2 MB".
    /// </summary>
    internal static string Size(long bytes) {
        if (bytes >= 1024L * MiB) return (bytes / 1073741824.0).ToString("0.00") + " GB";
        return Math.Ceiling(bytes / 1048576.0).ToString("0") + " MB";
    }
    internal static string Shortage(string purpose, string path, long required, long available) {
        return "磁盘 " + Path.GetPathRoot(path) + " 空间不足（" + purpose + "）。" +
            "\r\n安装预留：" + Size(required) + "；当前可用：" + Size(available) + "；还需释放：" + Size(Math.Max(0, required - available)) + "。" +
            "\r\n路径：" + path + "\r\n请清理上述磁盘后重试。Windows 管理的运行库仍可能占用系统盘。";
    }
    /// <summary>
    /// Sums the requirements per drive root, ignoring case, and calls the available delegate once
    /// per root. With stage and target both on D:\ and a 200 MiB payload, D:\ needs 200+64+128+256
    /// = 648 MiB.
    /// </summary>
    internal static void Check(string stage, long payloadBytes, string target, string extractionTarget, Func<string, long> available) {
        Dictionary<string, long> required = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> locations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Action<string, long, string> add = delegate(string path, long bytes, string purpose) {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            if (!required.ContainsKey(root)) { required[root] = 0; locations[root] = ""; }
            required[root] += bytes;
            locations[root] += purpose + "：" + path + "\r\n";
        };
        add(stage, payloadBytes + 64L * MiB, "离线安装包暂存");
        if (!String.IsNullOrEmpty(extractionTarget)) add(extractionTarget, 900L * MiB, "导出离线文件（预留）");
        if (!String.IsNullOrEmpty(target)) { add(target, 128 * MiB, "控制面板安装（预留）"); add(stage, 256L * MiB, "核心安装器临时文件（预留）"); }
        foreach (KeyValuePair<string, long> item in required) {
            long free = available(item.Key);
            if (free < item.Value) throw new IOException(Shortage("安装文件", item.Key, item.Value, free) + "\r\n\r\n本盘用途：\r\n" + locations[item.Key]);
        }
    }
    internal static string Locations(string target, string stage) {
        StringBuilder text = new StringBuilder();
        if (!String.IsNullOrEmpty(target)) text.AppendLine("控制面板：" + target);
        if (!String.IsNullOrEmpty(stage)) text.AppendLine("离线解压：" + stage);
        text.AppendLine("系统临时目录：" + Path.GetTempPath());
        text.AppendLine("系统运行库所在盘：" + (String.IsNullOrEmpty(Environment.SystemDirectory) ? "" : Path.GetPathRoot(Environment.SystemDirectory)));
        HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each distinct root is listed once. A root whose free space cannot be read adds a note
        // instead of failing the message.
        foreach (string value in new[] { target, stage, Path.GetTempPath(), Environment.SystemDirectory }) {
            if (String.IsNullOrEmpty(value)) continue;
            string root = Path.GetPathRoot(value);
            if (!roots.Add(root)) continue;
            try { text.AppendLine(root + " 当前可用：" + Size(Available(root))); } catch { text.AppendLine(root + " 当前可用空间无法读取，请检查磁盘连接或权限。"); }
        }
        return text.ToString().TrimEnd();
    }
    internal static string Failure(Exception error, string operation, string target, string stage, string writePath) {
        // The low 16 bits give the Win32 code. An IOException with code 112 or 39 is reported as a
        // full disk at writePath. An UnauthorizedAccessException always replaces the text with a
        // permission hint.
        int win32 = error.HResult & 0xffff;
        bool full = error is IOException && (win32 == 112 || win32 == 39);
        string message = full ? "磁盘 " + Path.GetPathRoot(writePath) + " 在写入时空间不足。\r\n写入位置：" + writePath + "\r\n请清理该磁盘后重试；可用空间可能在安装过程中发生变化。" : error.Message;
        if (error is System.UnauthorizedAccessException) message = "当前账户无法写入安装所需位置：" + writePath + "\r\n请选择有写入权限的独立安装文件夹，或检查该位置的访问权限。";
        // If the text was replaced, the exception's own message is appended after it.
        string raw = message == error.Message ? "" : "\r\n\r\n原始错误：" + error.Message;
        return "失败步骤：" + operation + "\r\n" + message + "\r\n\r\n" + Locations(target, stage) + raw + "\r\n" + (error is SetupChildProcessException ? "安装脚本退出码：" + ((SetupChildProcessException)error).ExitCode + "（具体原因见上方原始错误）" : "安装器错误代码：0x" + error.HResult.ToString("X8"));
    }
}

sealed class SetupChildProcessException : Exception {
    internal readonly int ExitCode;
    /// <summary>
    /// Blank details become a fixed message; other details are trimmed.
    /// </summary>
    internal SetupChildProcessException(int exitCode, string details) : base(String.IsNullOrWhiteSpace(details) ? "安装脚本未提供错误详情。" : details.Trim()) { ExitCode = exitCode; }
}
