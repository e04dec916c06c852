// Stand-in for Cinema 4D and the xiaoxiang_c4d plug-in's side inside it, which are host programs not in this project.
// Every start appends its arguments to c4d.log beside it. With --update it does what the plug-in does before it hands over:
// packs the new plug-in build, writes the job folder, starts the updater on it, then stays open until a line on standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal static class Program
{
    static void Main(string[] args)
    {
        string self=typeof(Program).Assembly.Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self),"c4d.log"),string.Join(" ",args)+Environment.NewLine);
        if (args.Length<4||args[0]!="--update") return;
        string build=Path.GetFullPath(args[2]),version=args[3];
        string job=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"XiaoxiangC4D","updates","jobs",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        string archive=Path.Combine(job,"package.zip");
        using (ZipArchive zip=new ZipArchive(File.Create(archive),ZipArchiveMode.Create))
            foreach (string file in Directory.GetFiles(build,"*",SearchOption.AllDirectories))
                using (Stream output=zip.CreateEntry("xiaoxiang_c4d/"+file.Substring(build.Length+1).Replace(Path.DirectorySeparatorChar,'/')).Open()) using (Stream input=File.OpenRead(file)) input.CopyTo(output);
        string sha;
        using (SHA256 hash=SHA256.Create()) sha=BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(archive))).Replace("-","");
        Process host=Process.GetCurrentProcess(); long ticks=host.StartTime.ToUniversalTime().Ticks;
        Dictionary<string,object> data=new Dictionary<string,object> {
            {"target",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MAXON","Cinema 4D 2025","plugins","xiaoxiang_c4d")},
            {"hostExe",self},{"hostVersion",2025100},{"hostPid",host.Id},{"hostTicks",ticks},{"viewPid",host.Id},{"viewTicks",ticks},
            {"release",new Dictionary<string,object>{{"version",version},{"sha256",sha},{"minHostVersion",2024000},{"maxHostVersion",2025999}}}};
        if (args.Length>4) data["scene"]=Path.GetFullPath(args[4]);
        File.WriteAllText(Path.Combine(job,"job.json"),new JavaScriptSerializer().Serialize(data));
        Process.Start(new ProcessStartInfo(Path.GetFullPath(args[1]),"\""+job+"\"") { UseShellExecute=false });
        Console.ReadLine();
    }
}
