/*
 * Runs one plugin update job as a small WinForms window and then reopens Cinema 4D. It checks the
 * job folder path, reads job.json, and validates the target, the host executable and the release.
 * It then stages the package archive, waits for the host processes to exit, installs, and
 * relaunches the host with an optional scene. A named mutex keyed on the target stops two updates
 * of the same target at once. Cancelling or closing the window cancels a shared token that ends
 * the wait, and closing is refused while installing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

sealed class UpdateProgress : Form {
 /// <summary>
 /// applying blocks closing during install; waitingForC4D drives ShowWithoutActivation and the
 /// minimized waiting state.
 /// </summary>
 readonly Label status=new Label(); readonly Button cancel=new Button(); readonly CancellationTokenSource stop=new CancellationTokenSource(); bool applying; bool waitingForC4D=true;
 /// <summary>
 /// While waiting, the window appears without taking focus from the host.
 /// </summary>
 protected override bool ShowWithoutActivation { get { return waitingForC4D; } }
 internal void SetWaitingForC4D(bool waiting){waitingForC4D=waiting; TopMost=false; WindowState=waiting?FormWindowState.Minimized:FormWindowState.Normal; Text=waiting?"小象素 · 等待 C4D 退出":"小象素 · 插件更新";}
 /// <summary>
 /// Run starts from Shown, so the form's handle exists before Run updates the status text.
 /// </summary>
 internal UpdateProgress(string job){Text="小象素 · 插件更新";Width=430;Height=155;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;ShowInTaskbar=true;SetWaitingForC4D(true);status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleCenter;cancel.Dock=DockStyle.Bottom;cancel.Text="取消更新";cancel.Height=34;Controls.Add(status);Controls.Add(cancel);cancel.Click+=delegate{stop.Cancel();};
  FormClosing+=delegate(object sender,FormClosingEventArgs e){if(applying){e.Cancel=true;return;}stop.Cancel();};Shown+=async delegate{await Run(job);};}
 /// <summary>
 /// Races the work against 600 ms, so a quick install never shows the window. A slower one restores
 /// and activates it, then holds it visible at least 1000 ms: finishing 300 ms after showing waits
 /// 700 ms more. Exceptions from work propagate to Run.
 /// </summary>
 internal async Task<bool> ApplyWithFeedback(Func<Task> work){applying=true;cancel.Enabled=false;Task task=work();if(await Task.WhenAny(task,Task.Delay(600))!=task){SetWaitingForC4D(false);CenterToScreen();Activate();status.Text="正在安装更新，请稍候…";Stopwatch visible=Stopwatch.StartNew();await task;int remaining=1000-(int)visible.ElapsedMilliseconds;if(remaining>0)await Task.Delay(remaining);}else await task;return true;}
 async Task Run(string job){try{
 string jobs=PluginUpdateInstaller.Full(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"XiaoxiangC4D","updates","jobs"));job=PluginUpdateInstaller.Full(job);
 // The job folder must lie under the per-user jobs folder and be named by exactly 32 lowercase hex
 // characters.
 if(!job.StartsWith(jobs+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(job),"^[a-f0-9]{32}$"))throw new IOException("更新任务路径无效");PluginUpdateInstaller.NoLinks(job);
 // job.json is capped at 32768 bytes before parsing; a missing key throws and ends in the error
 // dialog below.
 var ser=new JavaScriptSerializer();if(new FileInfo(Path.Combine(job,"job.json")).Length>32768)throw new IOException("更新任务过大");var data=ser.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(Path.Combine(job,"job.json")));string target=Convert.ToString(data["target"]),hostExe=Convert.ToString(data["hostExe"]),archive=Path.Combine(job,"package.zip");PluginUpdateInstaller.ValidateTarget(target);PluginUpdateInstaller.NoLinks(hostExe);
 if(!File.Exists(hostExe)||!string.Equals(Path.GetFileName(hostExe),"Cinema 4D.exe",StringComparison.OrdinalIgnoreCase))throw new IOException("C4D 启动位置无效");
  NativeUpdateRelease release=NativeUpdates.Validate(ser.Serialize(data["release"]));if(!NativeUpdates.Compatible(release,Convert.ToInt32(data["hostVersion"])))throw new IOException("更新包不适用当前 C4D");
 // The archive is capped at 64 MiB. The mutex is requested as owned, and not getting it fresh
 // means another update holds it.
 if(new FileInfo(archive).Length>67108864L)throw new IOException("更新包过大");int hostPid=Convert.ToInt32(data["hostPid"]),viewPid=Convert.ToInt32(data["viewPid"]);long hostTicks=Convert.ToInt64(data["hostTicks"]),viewTicks=Convert.ToInt64(data["viewTicks"]);bool fresh;using(var update=new Mutex(true,"Local\\XiaoxiangC4DUpdate-"+PluginUpdateInstaller.LockKey(target),out fresh)){if(!fresh)throw new IOException("另一项插件更新正在进行");try{
 // Staging runs off the UI thread.
 status.Text="正在检查更新包…";string stage=await Task.Run(()=>PluginUpdateInstaller.Stage(File.ReadAllBytes(archive),release,job));
  // Rechecking the token keeps a cancel made while waiting from installing. The scene is dropped
  // unless it exists, ends in .c4d and has no quote, since it is wrapped in quotes.
  status.Text="请在 C4D 中保存工程并完成退出。\n取消退出时不会替换文件。"; SetWaitingForC4D(true); await PluginUpdateInstaller.WaitForExit(hostPid,hostTicks,viewPid,viewTicks,stop.Token);stop.Token.ThrowIfCancellationRequested();bool applied=await ApplyWithFeedback(()=>Task.Run(()=>PluginUpdateInstaller.Install(stage,target,job,release.Version,null)));status.Text="更新完成，正在重新打开 C4D…";if(applied)await Task.Delay(400);string scene=data.ContainsKey("scene")?Convert.ToString(data["scene"]):"";if(!string.IsNullOrEmpty(scene)&&(!File.Exists(scene)||!scene.EndsWith(".c4d",StringComparison.OrdinalIgnoreCase)||scene.IndexOf('"')>=0))scene="";var launch=new ProcessStartInfo(hostExe,string.IsNullOrEmpty(scene)?"":"\""+scene+"\"");launch.UseShellExecute=true;Process.Start(launch);applying=false;Close();}finally{update.ReleaseMutex();}}}catch(OperationCanceledException){applying=false;Close();}catch(Exception e){applying=false;MessageBox.Show(e.Message+"\n更新备份保留在本机更新记录中。","小象素 · 更新未完成",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);Close();}}
 /// <summary>
 /// Without exactly one argument, the job folder, it exits silently.
 /// </summary>
 [STAThread]static void Main(string[] args){if(args.Length!=1)return;Application.EnableVisualStyles();Application.Run(new UpdateProgress(args[0]));}
}
