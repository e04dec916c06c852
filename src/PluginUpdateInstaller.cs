/*
 * Replaces the files of one user-level plugin folder with those from a verified update archive and
 * rolls back on failure. Stage checks the archive, extracts it into a job folder and insists that
 * its file set equals the Allowed list for that version. Install then copies those staged files
 * over the target, backing each one up and writing a journal before each copy. ValidateTarget,
 * Inside and NoLinks keep every path inside its root and free of reparse points. WaitForExit lets
 * the caller block until two identified processes have ended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class PluginUpdateInstaller
{
    /// <summary>
    /// Hashes the upper-cased full path with SHA-256 into dashless hex, so relative or
    /// differently-cased spellings of one path give the same key.
    /// </summary>
    internal static string LockKey(string value)
    {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Full(value).ToUpperInvariant()))).Replace("-", "");
        }
    }
    /// <summary>
    /// Dropping the trailing separator makes "C:\a\" and "C:\a" compare equal.
    /// </summary>
    internal static string Full(string p) { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar); }
    internal static void NoLinks(string path)
    {
        // Walks up through GetDirectoryName until it returns null past the root, and throws on any
        // existing component that is a reparse point; components that do not exist are skipped.
        for (string cur=Full(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))
            if ((Directory.Exists(cur)||File.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("更新路径不能包含链接");
    }
    internal static string Inside(string root,string relative)
    {
        string p=Full(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        // Appending the separator stops a sibling such as "stage2" from passing for "stage", and
        // rejects "../" escapes and a path equal to the root itself.
        if (!p.StartsWith(Full(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("更新路径越界");
        NoLinks(p);
        return p;
    }
    internal static void ValidateTarget(string target)
    {
        target=Full(target);
        // The target must lie under a fixed folder in the current user's roaming application data
        // and end in plugins\xiaoxiang_c4d.
        string expected=Full(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MAXON"))+Path.DirectorySeparatorChar;
        if (!target.StartsWith(expected,StringComparison.OrdinalIgnoreCase)||!target.EndsWith(Path.DirectorySeparatorChar+"plugins"+Path.DirectorySeparatorChar+"xiaoxiang_c4d",StringComparison.OrdinalIgnoreCase))
            throw new IOException("只能更新当前用户的 C4D 小象素插件");
        NoLinks(target);
        string ids=File.ReadAllText(Inside(target,"plugin_ids.py"));
        // \b keeps a longer number that starts with the same digits from matching.
        if (!Regex.IsMatch(ids,@"C4D_MAIN_CANVAS_PLUGIN_ID\s*=\s*1072166\b")) throw new IOException("插件身份不匹配");
    }
    internal static HashSet<string> Allowed(string version)
    {
        // This set is both the whitelist and the required list: Stage rejects any other file and
        // fails if any listed file is absent.
        HashSet<string> allowed=new HashSet<string>(new[]{"plugin_ids.py","xiaoxiang_c4d.pyp","native/c4d-host.js","native/c4d-receiver.js","native/embedded-workspace-ui.js","native/embedded-workspace-start.js","native/studio-surfaces.css",
            "native/C4DCanvasHostHotReload-"+version+".exe","native/C4DPluginUpdater.exe","native/Microsoft.Web.WebView2.Core.dll","native/Microsoft.Web.WebView2.WinForms.dll","native/WebView2Loader.dll","native/WEBVIEW2-LICENSE.txt","native/WEBVIEW2-NOTICE.txt"},StringComparer.OrdinalIgnoreCase);
        // Versions from 0.1.38 on require two more files; new Version throws on a malformed
        // string.
        if (new Version(version)>=new Version("0.1.38")) { allowed.Add("viewport_bridge.py"); allowed.Add("xiaoxiang_viewport.xdl64"); }
        return allowed;
    }
    internal static string Stage(byte[] bytes,NativeUpdateRelease release,string job)
    {
        NativeUpdates.VerifyArchive(bytes,release);
        HashSet<string> allowed=Allowed(release.Version);
        string staging=Path.Combine(job,"stage");
        Directory.CreateDirectory(staging);
        HashSet<string> produced=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive archive=new ZipArchive(new MemoryStream(bytes),ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in archive.Entries) {
                // Only these two root files are skipped; every other entry has the folder prefix
                // removed, and directory entries are ignored.
                if (entry.FullName=="INSTALL.txt"||entry.FullName=="SHA256SUMS.txt") continue;
                string rel=entry.FullName.Substring("xiaoxiang_c4d/".Length);
                if (rel.Length==0||rel.EndsWith("/")) continue;
                if (!allowed.Contains(rel)) throw new IOException("更新包含有未授权文件："+rel);
                produced.Add(rel); string dest=Inside(staging,rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // CreateNew makes a second entry for the same path throw instead of overwriting
                // the first.
                using (Stream input=entry.Open()) using (FileStream output=new FileStream(dest,FileMode.CreateNew,FileAccess.Write)) input.CopyTo(output);
            }
        foreach (string needed in allowed) if (!produced.Contains(needed)) throw new IOException("更新包缺少组件："+needed);
        string ids=File.ReadAllText(Inside(staging,"plugin_ids.py"));
        if (!Regex.IsMatch(ids,@"C4D_MAIN_CANVAS_PLUGIN_ID\s*=\s*1072166\b")) throw new IOException("新版插件身份无效");
        return staging;
    }
    internal static void Install(string stage,string target,string job,string version,Action<int> checkpoint)
    {
        // Puts the .pyp file last and sorts the rest ordinally, so an interrupted install never
        // replaces the entry file before its dependencies.
        List<string> ordered=new List<string>(Allowed(version)); ordered.Remove("xiaoxiang_c4d.pyp");
        ordered.Sort(StringComparer.Ordinal); ordered.Add("xiaoxiang_c4d.pyp");
        List<string> planned=new List<string>();
        string backup=Path.Combine(job,"backup"); Directory.CreateDirectory(backup);
        // Before anything is copied, confirms that every staged file exists and every existing
        // destination can be opened for read-write, so a locked file stops the install with
        // nothing changed.
        foreach (string rel in ordered) {
            string source=Inside(stage,rel),dest=Inside(target,rel);
            if (!File.Exists(source)) throw new IOException("待安装组件缺失");
            if (File.Exists(dest)) using (FileStream probe=new FileStream(dest,FileMode.Open,FileAccess.ReadWrite,FileShare.Read)) { }
        }
        try {
            foreach (string rel in ordered) {
                string source=Inside(stage,rel),dest=Inside(target,rel),backupPath=Inside(backup,rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)); Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                if (File.Exists(dest)) File.Copy(dest,backupPath,false);
                // The journal is rewritten before each copy with the files replaced so far and the
                // next one, so progress at an interruption is on disk.
                File.WriteAllText(Path.Combine(job,"journal.json"),new JavaScriptSerializer().Serialize(new {
                    target,planned,next=rel}));
                // The file is marked before copying, so a partly written file is also rolled back;
                // checkpoint then receives the count, e.g. 3 after the third file.
                planned.Add(rel); File.Copy(source,dest,true);
                if (checkpoint!=null) checkpoint(planned.Count);
            }
            File.WriteAllText(Path.Combine(job,"result.txt"),"installed "+version);
        } catch {
            bool restored=true;
            // Undoes the files in reverse order, restoring a backup or deleting a file that did
            // not exist before, and carries on past individual failures.
            for (int i=planned.Count-1;i>=0;i--) {
                string rel=planned[i],dest=Inside(target,rel),backupPath=Inside(backup,rel);
                try {
                    if (File.Exists(backupPath)) File.Copy(backupPath,dest,true);
                    else if (File.Exists(dest)) File.Delete(dest);
                } catch { restored=false; }
            }
            File.WriteAllText(Path.Combine(job,"result.txt"),restored?"rolled-back":"rollback-incomplete");
            // An incomplete rollback replaces the original exception; otherwise the original is
            // rethrown.
            if (!restored) throw new IOException("更新失败且恢复未完成，请保留更新备份并联系支持");
            throw;
        }
    }
    internal static bool SameProcess(int id,long ticks)
    {
        // A start time within one second of the given UTC ticks confirms the id has not been
        // reused; GetProcessById throws ArgumentException when no such process exists.
        try { Process process=Process.GetProcessById(id); return !process.HasExited&&Math.Abs(process.StartTime.ToUniversalTime().Ticks-ticks)<TimeSpan.TicksPerSecond; }
        catch (ArgumentException) { return false; }
    }
    internal static async Task WaitForExit(int host,long hostTicks,int view,long viewTicks,System.Threading.CancellationToken cancel)
    {
        Stopwatch waited=Stopwatch.StartNew();
        // Polls every 200 ms until both processes are gone, fails after five minutes, and stops
        // early on cancellation.
        while (SameProcess(host,hostTicks)||SameProcess(view,viewTicks)) {
            cancel.ThrowIfCancellationRequested();
            if (waited.Elapsed>TimeSpan.FromMinutes(5)) throw new IOException("C4D 尚未关闭，更新已取消，文件未替换");
            await Task.Delay(200,cancel);
        }
    }
}
