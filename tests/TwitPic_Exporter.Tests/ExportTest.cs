using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace TwitPic_Exporter.Tests
{
    public class ExportTest
    {
        /// <summary>
        /// Five levels up from the test's build output folder; the stub and exporter paths are
        /// taken relative to it.
        /// </summary>
        static readonly String root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        [Fact]
        public void ExportsPages37To134FromTheStandIn()
        {
            String tmp = Directory.CreateTempSubdirectory().FullName;
            String data = Directory.CreateDirectory(Path.Combine(tmp, "data")).FullName;
            String output = Directory.CreateDirectory(Path.Combine(tmp, "exported_images")).FullName;
            String work = Directory.CreateDirectory(Path.Combine(tmp, "a", "b")).FullName;

            // Pages 1 to 36 are never fetched; page 37 holds the cases, its last image has no file.
            (String id, String message, String type, String time, String name)[] page37 =
            {
                ("a1", "Cats/Dogs %41 In The Sun", "jpg", "2011-05-07 14:33:48", "20110507-143348_cats⁄dogs-%41-in-the-sun.jpg"),
                ("b2", "", "png", "2011-05-08 09:00:00", "20110508-090000_b2.png"),
                ("c3", "Same", "jpg", "2011-05-09 10:00:00", "20110509-100000_same.jpg"),
                ("d4", "Same", "jpg", "2011-05-09 10:00:00", "20110509-100000_same-d4.jpg"),
                ("e5", "Missing", "gif", "2011-05-10 10:00:00", null),
            };
            var images = Enumerable.Range(0, 720).Select(i => ("old" + i, "old", "jpg", "2010-01-01 00:00:00", (String)null)).Concat(page37)
                .Select(x => new { short_id = x.Item1, message = x.Item2, type = x.Item3, timestamp = x.Item4 });
            File.WriteAllText(Path.Combine(data, "exampleuser.json"), JsonSerializer.Serialize(images));
            var exported = page37.Where(x => x.name != null).ToList();
            foreach (var x in exported) File.WriteAllText(Path.Combine(data, x.id + "." + x.type), "bytes of " + x.id);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var stub = Start(root, null, "run", "--project", Path.Combine(root, "stubs", "TwitPic"), "--", data, port.ToString());
            try
            {
                var listening = new ManualResetEventSlim();
                stub.OutputDataReceived += (sender, e) => { if (e.Data != null && e.Data.Contains("Now listening")) listening.Set(); };
                stub.BeginOutputReadLine();
                Assert.True(listening.Wait(TimeSpan.FromMinutes(3)));

                var exporter = Start(work, "http://127.0.0.1:" + port, Path.Combine(root, "src", "bin", "Debug", "TwitPic_Exporter.dll"));
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                String printed = exporter.StandardOutput.ReadToEnd();
                exporter.WaitForExit();

                Assert.Equal(0, exporter.ExitCode);
                Assert.Contains("page 37", printed);
                Assert.Contains("page 134", printed);
                // Files are expected in exported_images, two levels above the exporter's working
                // folder.
                Assert.Equal(exported.Select(x => x.name).Order(), Directory.GetFiles(output).Select(Path.GetFileName).Order());
                foreach (var x in exported)
                {
                    String file = Path.Combine(output, x.name);
                    Assert.Equal("bytes of " + x.id, File.ReadAllText(file));
                    Assert.Equal(DateTime.Parse(x.time), File.GetLastWriteTime(file));
                }
            }
            finally
            {
                // Kill(true) ends the whole process tree, including the app that dotnet run
                // started.
                stub.Kill(true);
                Directory.Delete(tmp, true);
            }
        }

        static Process Start(String directory, String proxy, params String[] args)
        {
            var info = new ProcessStartInfo("dotnet", args) { WorkingDirectory = directory, RedirectStandardOutput = true };
            if (proxy != null) info.Environment["http_proxy"] = proxy;
            return Process.Start(info);
        }
    }
}
