using System;
using System.IO;

static class SetupInstallLocation {
    internal const string FolderName = "ShallowSeaControl";
    internal static string DefaultPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
    }
    internal static string Validate(string path) {
        string text = path == null ? "" : path.Trim();
        if (text.Length == 0) throw new ArgumentException("请选择安装位置。");
        string full;
        try {
            if (!Path.IsPathRooted(text)) throw new ArgumentException();
            full = Path.GetFullPath(text);
        } catch (Exception error) {
            if (error is OutOfMemoryException) throw;
            throw new ArgumentException("安装位置必须是完整的文件夹路径，例如 " + DefaultPath() + "。");
        }
        string root = Path.GetPathRoot(full);
        full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (full.Length == 0 || String.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("不能直接安装到磁盘根目录，请选择或新建一个文件夹。");
        if (File.Exists(full)) throw new ArgumentException("所选位置是一个文件，请选择文件夹。");
        return full;
    }
}
