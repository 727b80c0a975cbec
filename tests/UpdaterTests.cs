/*
 * Runs the built EsingUpdater as a separate process in a fresh working directory, then inspects
 * what it left there. The updater fetches from a one-shot local listener named in UPDATE_URL. An
 * OK status serves data/version.rar from the test output, and any other status sends an empty
 * body. FreePort is also used by EsignApiTests to place the timestamp server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

public class UpdaterTests
{
    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is read back and released so the
        // caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // Runs the built updater in a new working directory against a listener that answers with status.
    static string RunUpdater(HttpStatusCode status)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var prefix = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The listener answers exactly one request on a background task, and serve.Wait later
        // surfaces any error from it.
        var serve = Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.StatusCode = (int)status;
            if (status == HttpStatusCode.OK)
                context.Response.OutputStream.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "version.rar")));
            context.Response.Close();
        });
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EsingUpdater.dll")) { WorkingDirectory = dir };
        start.Environment["UPDATE_URL"] = prefix + "version.rar";
        using var process = Process.Start(start)!;
        process.WaitForExit();
        // The updater must exit with 0 even when the download fails, as
        // FailedDownloadCopiesNothing relies on.
        Assert.Equal(0, process.ExitCode);
        serve.Wait();
        return dir;
    }

    [Fact]
    public void UpdateCopiesEveryFileAndCleansUp()
    {
        var dir = RunUpdater(HttpStatusCode.OK);
        // Path.Combine drops dir when the second part is rooted, so on Windows target is the
        // absolute install folder. Elsewhere the backslash path is not rooted and becomes a single
        // folder inside dir.
        var target = Path.Combine(dir, @"C:\Program Files\Eimza");
        Assert.Equal("merhaba", File.ReadAllText(Path.Combine(target, "app.txt")));
        Assert.Equal("{\"surum\":2}", File.ReadAllText(Path.Combine(target, "conf", "ayar.json")));
        // After copying, the downloaded archive and the extracted folder must be gone from the
        // working directory.
        Assert.False(File.Exists(Path.Combine(dir, "version.rar")));
        Assert.False(Directory.Exists(Path.Combine(dir, "extracted")));
    }

    [Fact]
    public void FailedDownloadCopiesNothing()
    {
        var dir = RunUpdater(HttpStatusCode.NotFound);
        // A 404 must leave the working directory with no entries at all: no archive, no extracted
        // folder, nothing copied.
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }
}
