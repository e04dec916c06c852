/*
 * Runs xUnit checks on the release rules, package staging, which plug-in folders may be targeted,
 * install with rollback, cancelling the wait for the host, and a full run where Cinema 4D.exe
 * hands over to C4DPluginUpdater.exe. All tests share one temporary Root. The static constructor
 * points XDG_CONFIG_HOME and XDG_DATA_HOME into Root, and that is where the tests look for the
 * MAXON folders and the updates/jobs folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// Plug-in ID line that a target's plugin_ids.py holds to be accepted; the tests expect a file
    /// with a different ID to be rejected.
    /// </summary>
    const string Ids="C4D_MAIN_CANVAS_PLUGIN_ID = 1072166  # 0.1.39\n";
    /// <summary>
    /// Root is unique per run; Build is the reference plug-in tree three levels above the output
    /// folder, against which packages and installs are compared.
    /// </summary>
    static readonly string Root=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")),Bin=AppDomain.CurrentDomain.BaseDirectory,Build=Path.GetFullPath(Path.Combine(Bin,"../../../data/xiaoxiang_c4d"));
    static UpdaterTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",Path.Combine(Root,"config")); Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(Root,"data")); }
    static string Plugin(string dir,string ids) { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir,"plugin_ids.py"),ids); return dir; }
    /// <summary>
    /// Keys are paths relative to dir with forward slashes and values are file text, so trees in
    /// different places compare equal by content.
    /// </summary>
    static Dictionary<string,string> Files(string dir) { return Directory.GetFiles(dir,"*",SearchOption.AllDirectories).ToDictionary(f=>f.Substring(dir.Length+1).Replace('\\','/'),File.ReadAllText); }
    // package.zip from the test build, with files changed or (null) left out
    static byte[] Package(Dictionary<string,string> change)
    {
        MemoryStream bytes=new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
        // first matters because the zip's central directory is written then.
        using (ZipArchive zip=new ZipArchive(bytes,ZipArchiveMode.Create,true))
            foreach (var file in Files(Build).Concat(change).GroupBy(e=>e.Key).Select(g=>g.Last()).Where(e=>e.Value!=null))
                using (StreamWriter w=new StreamWriter(zip.CreateEntry("xiaoxiang_c4d/"+file.Key).Open())) w.Write(file.Value);
        return bytes.ToArray();
    }
    static string Sha(byte[] bytes) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""); }
    static NativeUpdateRelease Release(string sha) { return NativeUpdates.Validate("{\"version\":\"0.1.40\",\"sha256\":\""+sha+"\",\"minHostVersion\":2024000,\"maxHostVersion\":2025999}"); }
    /// <summary>
    /// Without a sha the release carries the package's own hash; each call stages into a new folder
    /// under Root/jobs.
    /// </summary>
    static string Stage(byte[] bytes,string sha=null) { return PluginUpdateInstaller.Stage(bytes,Release(sha??Sha(bytes)),Directory.CreateDirectory(Path.Combine(Root,"jobs",Guid.NewGuid().ToString("N"))).FullName); }
    /// <summary>
    /// Polls every 100 ms and fails after 600 checks, about one minute.
    /// </summary>
    static void Until(Func<bool> done) { for (int i=0;!done();i++) { Assert.True(i<600,"timed out"); Thread.Sleep(100); } }

    [Fact] public void ReleaseRules()
    {
        Assert.Throws<IOException>(()=>NativeUpdates.Validate("{\"version\":\"../1\",\"sha256\":\""+new string('a',64)+"\"}"));
        Assert.Throws<IOException>(()=>NativeUpdates.Validate("{\"version\":\"0.1.40\",\"sha256\":\"abc\"}"));
        NativeUpdateRelease release=Release(new string('A',64));
        Assert.Equal("0.1.40",release.Version);
        Assert.True(NativeUpdates.Compatible(release,2024000)&&NativeUpdates.Compatible(release,2025999));
        Assert.False(NativeUpdates.Compatible(release,2023999)||NativeUpdates.Compatible(release,2026000));
    }
    [Fact] public void StagingAcceptsOnlyTheReleasesFullPackage()
    {
        byte[] good=Package(new Dictionary<string,string>());
        Assert.Equal(Files(Build),Files(Stage(good)));
        Assert.Throws<IOException>(()=>Stage(good,Sha(new byte[1])));
        // An extra file and a missing file must each be named in the error, and a changed plugin
        // ID must also fail.
        Assert.Contains("evil.py",Assert.Throws<IOException>(()=>Stage(Package(new Dictionary<string,string>{{"evil.py","x"}}))).Message);
        Assert.Contains("xiaoxiang_viewport.xdl64",Assert.Throws<IOException>(()=>Stage(Package(new Dictionary<string,string>{{"xiaoxiang_viewport.xdl64",null}}))).Message);
        Assert.Throws<IOException>(()=>Stage(Package(new Dictionary<string,string>{{"plugin_ids.py","C4D_MAIN_CANVAS_PLUGIN_ID = 1"}})));
    }
    [Fact] public void TargetMustBeTheUsersOwnPlugin()
    {
        string maxon=Path.Combine(Root,"config","MAXON");
        PluginUpdateInstaller.ValidateTarget(Plugin(Path.Combine(maxon,"C4D A","plugins","xiaoxiang_c4d"),Ids));
        Assert.Throws<IOException>(()=>PluginUpdateInstaller.ValidateTarget(Plugin(Path.Combine(Root,"other","plugins","xiaoxiang_c4d"),Ids)));
        Assert.Throws<IOException>(()=>PluginUpdateInstaller.ValidateTarget(Plugin(Path.Combine(maxon,"C4D B","plugins","xiaoxiang_c4d"),"C4D_MAIN_CANVAS_PLUGIN_ID = 1072167")));
        // Needs ln on a Unix-like system; C4D L links to the accepted C4D A, and a target reached
        // through that link must still be refused.
        Process.Start("ln","-s \""+Path.Combine(maxon,"C4D A")+"\" \""+Path.Combine(maxon,"C4D L")+"\"").WaitForExit();
        Assert.Throws<IOException>(()=>PluginUpdateInstaller.ValidateTarget(Path.Combine(maxon,"C4D L","plugins","xiaoxiang_c4d")));
    }
    [Fact] public void InstallReplacesEveryFileOrRollsBack()
    {
        string stage=Stage(Package(new Dictionary<string,string>())),target=Plugin(Path.Combine(Root,"installed"),Ids);
        PluginUpdateInstaller.Install(stage,target,Path.GetDirectoryName(stage),"0.1.40",null);
        Assert.Equal(Files(Build),Files(target));
        Assert.Equal("installed 0.1.40",File.ReadAllText(Path.Combine(Path.GetDirectoryName(stage),"result.txt")));
        stage=Stage(Package(new Dictionary<string,string>())); target=Path.Combine(Root,"old");
        foreach (string rel in PluginUpdateInstaller.Allowed("0.1.40")) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target,rel))); File.WriteAllText(Path.Combine(target,rel),"old"); }
        // The callback throws when passed 5, so install fails partway; every file must then still
        // read 'old' and result.txt must say rolled-back.
        Assert.Throws<IOException>(()=>PluginUpdateInstaller.Install(stage,target,Path.GetDirectoryName(stage),"0.1.40",n=>{ if (n==5) throw new IOException("copy failed"); }));
        Assert.All(Files(target).Values,v=>Assert.Equal("old",v));
        Assert.Equal("rolled-back",File.ReadAllText(Path.Combine(Path.GetDirectoryName(stage),"result.txt")));
    }
    [Fact] public async Task CancelEndsTheWaitForARunningC4D()
    {
        Process self=Process.GetCurrentProcess(); long ticks=self.StartTime.ToUniversalTime().Ticks;
        // The token is already cancelled and the process waited on is the test itself, which
        // cannot exit first, so only cancellation can end the wait.
        await Assert.ThrowsAsync<OperationCanceledException>(()=>PluginUpdateInstaller.WaitForExit(self.Id,ticks,self.Id,ticks,new CancellationToken(true)));
    }
    [Fact] public void UpdateFromC4DWaitsForItToQuitThenReopensTheScene()
    {
        string target=Plugin(Path.Combine(Root,"config","MAXON","Cinema 4D 2025","plugins","xiaoxiang_c4d"),Ids),scene=Path.Combine(Root,"scene.c4d"),log=Path.Combine(Bin,"c4d.log"),jobs=Path.Combine(Root,"data","XiaoxiangC4D","updates","jobs");
        File.WriteAllText(scene,""); var before=Files(target);
        var start=new ProcessStartInfo(Path.Combine(Bin,"Cinema 4D.exe"),"--update \""+Path.Combine(Bin,"C4DPluginUpdater.exe")+"\" \""+Build+"\" 0.1.40 \""+scene+"\"") { UseShellExecute=false,RedirectStandardInput=true };
        using (Process c4d=Process.Start(start)) {
            // A staged .pyp under jobs shows the updater has unpacked the package; two seconds
            // later the target must be unchanged while the host still runs.
            Until(()=>Directory.Exists(jobs)&&Directory.GetFiles(jobs,"xiaoxiang_c4d.pyp",SearchOption.AllDirectories).Length>0);
            Thread.Sleep(2000);
            Assert.Equal(before,Files(target));
            // A line on standard input lets Cinema 4D.exe exit, and the test expects the install
            // only after that.
            c4d.StandardInput.WriteLine(); c4d.WaitForExit();
        }
        // Cinema 4D.exe logs its joined arguments, so a last line equal to the scene path shows it
        // was restarted with that scene as its only argument.
        Until(()=>File.Exists(log)&&File.ReadAllLines(log).Last()==scene);
        Assert.Equal(Files(Build),Files(target));
        Assert.Equal("installed 0.1.40",File.ReadAllText(Directory.GetFiles(jobs,"result.txt",SearchOption.AllDirectories).Single()));
    }
}
