/*
 * Updates an installed Windows program in place by stopping its service, downloading a RAR archive
 * over HTTP, extracting it to a temporary folder and copying the extracted files over the install
 * folder under Program Files. The service is then started again. Each step runs in order inside
 * Main. A failed download, extraction or copy jumps straight to the restart step, so the service
 * is not left stopped. Every outcome is written through Serilog to the console and to daily
 * rolling log files beside the executable.
 */
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using Serilog;
using System.ServiceProcess;

class Program
{
    static async Task Main()
    {
        // Serilog ayarları
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "Logs", "log-.txt"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1024L * 1024L * 1024L, // 1 GB
                rollOnFileSizeLimit: true,
                shared: false,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("EsingUpdater başlatıldı.");
        // Servis kapatma
        string serviceName = "VelnedorEimza";
        // Null means the service state was never read, either because the OS is not Windows or
        // because opening the service threw; the restart step then does nothing.
        ServiceControllerStatus? originalStatus = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var sc = new ServiceController(serviceName);
                // The status is captured before Stop so that the restart step can bring back only
                // a service that was not already stopped.
                originalStatus = sc.Status;
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    // If the service has not stopped within 30 seconds this throws; the catch
                    // below logs it and the update still goes ahead.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    Log.Information("Servis durduruldu: {ServiceName}", serviceName);
                }
            }
            else
            {
                Log.Warning("Servis kontrolü sadece Windows üzerinde çalışır.");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Servis durdurulamadı: {ServiceName}", serviceName);
            // Devam et (hata logla), örn: servis zaten durdurulmuş olabilir
        }
    
        // 1. HTTP ile RAR dosyasını indir
        string url = Environment.GetEnvironmentVariable("UPDATE_URL") ?? "https://updates.example/version.rar";
        // Both paths depend on the process working directory, unlike the log folder, which is
        // based on the executable's directory.
        string downloadPath = Path.Combine(Environment.CurrentDirectory, "version.rar");
        string extractPath = Path.Combine(Environment.CurrentDirectory, "extracted");

        try
        {
            using (HttpClient client = new HttpClient())
            using (HttpResponseMessage response = await client.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();

                using (FileStream fs = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fs);
                }
            }
            Log.Information("Dosya indirildi: {DownloadPath}", downloadPath);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Dosya indirilemedi: {Url}", url);
            // This skips extraction and copying, leaving the service as it is so the restart step
            // can start it again.
            goto restartService;
        }

        // 2. RAR çıkarma
        try
        {
            // Önceki yarım kalmış çalışmadan kalan dosyalar kopyalanmasın
            if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
            Directory.CreateDirectory(extractPath);

            using (var archive = RarArchive.Open(downloadPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries are skipped because ExtractFullPath recreates each file's
                    // folders from its stored path.
                    if (!entry.IsDirectory)
                    {
                        entry.WriteToDirectory(extractPath, new ExtractionOptions()
                        {
                            ExtractFullPath = true,
                            Overwrite = true
                        });
                    }
                }
            }

            Log.Information("RAR dosyası çıkarıldı: {ExtractPath}", extractPath);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "RAR dosyası çıkarılamadı.");
            goto restartService;
        }

        // 3. RAR silme
        try
        {
            // This is reached only after extraction succeeded, and a failure to delete only logs a
            // warning.
            if (File.Exists(downloadPath))
            {
                File.Delete(downloadPath);
                Log.Information("RAR dosyası silindi: {DownloadPath}", downloadPath);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "RAR dosyası silinemedi: {DownloadPath}", downloadPath);
            // Devam et, kritik değil
        }

        // 4. Dosyaları hedef klasöre kopyala
        string targetPath = @"C:\Program Files\Eimza";

        try
        {
            Directory.CreateDirectory(targetPath);

            // Extracted klasöründeki tüm dosyaları al
            var extractedFiles = Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories);

            foreach (var file in extractedFiles)
            {
                // Dosyanın göreli yolu
                string relativePath = Path.GetRelativePath(extractPath, file);

                // Hedef dosya yolu
                string destFile = Path.Combine(targetPath, relativePath);

                // Hedef klasörü oluştur
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));

                // Dosyayı kopyala (kullanılıyorsa hata logla, devam et)
                try
                {
                    // Existing files are overwritten. Only IOException, such as a locked file, is
                    // caught here, so that file is skipped. Any other exception, for example
                    // denied access, ends the whole loop through the outer catch.
                    File.Copy(file, destFile, true);
                    Log.Debug("Kopyalandı: {File} -> {DestFile}", file, destFile);
                }
                catch (IOException ioEx)
                {
                    Log.Warning(ioEx, "Dosya kopyalanamadı (kullanımda olabilir): {File}", file);
                    // Devam et, bir sonraki dosyaya geç
                }
            }

            // This message is logged even when some files were skipped with a warning above.
            Log.Information("Dosyalar kopyalandı: {TargetPath}", targetPath);

            // Geçici klasörü sil
            try
            {
                // The temporary folder is removed only when the copy loop finished. After an outer
                // failure it is left behind, and the next run deletes it before extracting.
                Directory.Delete(extractPath, true);
                Log.Information("Geçici klasör silindi: {ExtractPath}", extractPath);
            }
            catch (Exception exDel)
            {
                Log.Warning(exDel, "Geçici klasör silinemedi: {ExtractPath}", extractPath);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Dosyalar kopyalanamadı.");
            // The label follows this catch directly, so this jump has the same effect as falling
            // through.
            goto restartService;
        }
    
        // Servis başlatma (hata olsa da)
        // 5. Servisi tekrar başlat
        restartService:
        try
        {
            // The service is restarted only if its original status was known and not Stopped. For
            // example, a service found Running is started again, while one found Stopped stays
            // stopped.
            if (OperatingSystem.IsWindows() && originalStatus.HasValue && originalStatus != ServiceControllerStatus.Stopped)
            {
                using var sc = new ServiceController(serviceName);
                sc.Start();
                // Waits up to 30 seconds for Running; a timeout throws and is logged as an error.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                Log.Information("Servis tekrar başlatıldı: {ServiceName}", serviceName);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Servis tekrar başlatılamadı: {ServiceName}", serviceName);
        }
    
        // This line runs whatever happened above, and the process exits normally with no exit code
        // that signals a failure.
        Log.Information("EsingUpdater tamamlandı.");
    }
}
