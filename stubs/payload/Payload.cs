// Stand-in for the product's own installer (payload.exe), which is not in this repository. Like an
// NSIS installer it takes /S (silent) and /D=<folder>, which comes last and takes the rest of the
// command line, spaces kept. It reads meta.json beside itself, writes its size in bytes into the
// folder in steps and then copies itself in as the product's exe. Started under any other name it
// is that installed product: it notes the start in launched.txt beside itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

static class Payload
{
    const int Steps = 20;

    static int Main(string[] args)
    {
        string self = typeof(Payload).Assembly.Location;
        string here = Path.GetDirectoryName(self);
        if (!Path.GetFileName(self).Equals("payload.exe", StringComparison.OrdinalIgnoreCase))
        {
            File.AppendAllText(Path.Combine(here, "launched.txt"), DateTime.Now.ToString("o") + " " + string.Join(" ", args) + "\n");
            return 0;
        }
        var meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(here, "meta.json")));
        bool silent = Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        int d = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
        string dir = d >= 0 ? string.Join(" ", args, d, args.Length - d).Substring(3)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Convert.ToString(meta["dir"]));
        try
        {
            if (!silent) Console.WriteLine("Installing " + meta["product"] + " into " + dir);
            Directory.CreateDirectory(dir);
            byte[] chunk = new byte[Convert.ToInt64(meta["size"]) / Steps];
            using (FileStream fs = File.Create(Path.Combine(dir, "data.bin")))
            {
                for (int i = 0; i < Steps; i++)
                {
                    fs.Write(chunk, 0, chunk.Length);
                    fs.Flush();
                    Thread.Sleep(150);
                }
            }
            File.Copy(self, Path.Combine(dir, Convert.ToString(meta["exe"])), true);
            if (!silent) Console.WriteLine("Installed " + meta["product"] + ".");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("payload: cannot install into " + dir + ": " + ex.Message);
            return 3;
        }
    }
}
