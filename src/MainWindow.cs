/*
 * A launcher window that remembers a chosen Wow.exe, offers a self-update of its own EXE,
 * downloads a full client ZIP, syncs patch files from a JSON manifest and starts the game.
 * Window_Loaded restores the saved path first and then runs the self-update check. The isUpdating
 * flag is shared by every long operation: click handlers return early while it is set, and the
 * Closing handler refuses to close the window. Each download goes to a temporary file and is
 * checked against an expected size and SHA-256 before it is moved into place. Buttons are disabled
 * at the start of an operation and re-enabled in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TorroTo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Compared with the remote release version through NormalizeVersion; a strictly higher remote
    /// value leads to the self-update offer.
    /// </summary>
    private const string LauncherVersion = "0.4.0";
    private const string LauncherInfoUrl = "https://www.emberfall.example/launcher/launcher-update.json";
    private const string FullClientInfoUrl = "https://www.emberfall.example/launcher/client-download.json";
    private const string WebsiteUrl = "https://www.emberfall.example/";
    private const string VkUrl = "https://vk.ru/emberfallgame";
    /// <summary>
    /// Patch list fetched by Update_Click; an item without its own url is resolved against
    /// WebsiteUrl.
    /// </summary>
    private const string ManifestUrl = "https://www.emberfall.example/launcher/manifest.json";

    /// <summary>
    /// Full path to the chosen Wow.exe, set only by SetGamePath. It stays null until a valid path
    /// is restored or picked, and the Update and Play handlers refuse to act while it is null.
    /// </summary>
    private string? gameExe;
    /// <summary>
    /// Cancellation source for the current client download or patch run. It is created at the start
    /// of each and disposed and nulled in that run's finally block; catch filters use
    /// IsCancellationRequested to tell it apart from timeouts.
    /// </summary>
    private CancellationTokenSource? updateCts;
    /// <summary>
    /// Set while a self-update check, client download or patch run is in progress; the click
    /// handlers return early on it and the Closing handler cancels the close.
    /// </summary>
    private bool isUpdating;

    /// <summary>
    /// Static, so every request made through it shares one connection pool; the ten-minute timeout
    /// applies to each request it sends.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Plain text file holding one full Wow.exe path under the per-user local application data
    /// folder; Window_Loaded reads it and ChooseGame_Click writes it.
    /// </summary>
    private readonly string settingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        @"TorroTo\Launcher\game-path.txt");

    /// <summary>
    /// Reads the remote release JSON and, once the user agrees, downloads the new launcher EXE and
    /// verifies its size, SHA-256 and MZ header. It then writes a request file, starts an embedded
    /// PowerShell helper and shuts the app down when the helper creates a ready marker. Any failure
    /// leaves the current EXE untouched and shows a warning; early returns rely on finally to
    /// restore the buttons.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        // Set only after the helper confirms; finally uses it to skip re-enabling buttons while
        // the app shuts down.
        bool started = false;
        // Saved because the check can run with or without a game path set, and finally restores
        // Play to exactly this state.
        bool oldPlay = PlayButton.IsEnabled;
        isUpdating = true;
        // Locking all three buttons stops a patch run or a path change from starting while the
        // check or download runs.
        UpdateButton.IsEnabled = PlayButton.IsEnabled = ChooseGameButton.IsEnabled = false;
        try
        {
            FooterRightText.Text = "Проверка версии лаунчера…";
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // The Unix-seconds query value makes each request URL differ, so a cached copy of the
            // JSON is not served.
            using var response = await Http.GetAsync(LauncherInfoUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), timeout.Token);
            // A missing release file counts as no update rather than an error, so no warning box
            // appears.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                FooterRightText.Text = "Самообновление: манифест ещё не опубликован";
                return;
            }
            response.EnsureSuccessStatusCode();
            string payload = await response.Content.ReadAsStringAsync(timeout.Token);
            // The limit is 16 * 1024 = 16384 characters of decoded text, checked before any JSON
            // parsing.
            if (payload.Length > 16 * 1024) throw new InvalidDataException("Манифест слишком большой.");
            LauncherRelease release = JsonSerializer.Deserialize<LauncherRelease>(payload)
                ?? throw new InvalidDataException("Пустой манифест.");
            // Strings that Version.TryParse rejects, such as an empty string or "1.x", abort here.
            if (!Version.TryParse(release.version, out _)) throw new InvalidDataException("Неверная версия.");
            // Compared as four parts, so "0.4.0.0" on the site equals this "0.4.0".
            if (!IsNewerLauncherVersion(release.version))
            {
                FooterRightText.Text = "Лаунчер " + LauncherVersion + " актуален";
                return;
            }
            // The EXE link must be HTTPS on the launcher's own host and the default port, with no
            // user-info part; anything else aborts before any download starts.
            if (!Uri.TryCreate(release.url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                !uri.Host.Equals("www.emberfall.example", StringComparison.OrdinalIgnoreCase) ||
                uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidDataException("Разрешена загрузка EXE только с https://www.emberfall.example/.");
            // The size must be from 1 byte to 512 MiB (536870912 bytes), and the hash must be
            // exactly 64 hex digits.
            if (release.size <= 0 || release.size > 512L * 1024 * 1024 ||
                !Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Неверный размер или SHA-256 релиза.");

            // The running EXE's path; it becomes the target file named in the helper request.
            var target = Environment.ProcessPath ?? throw new InvalidOperationException("Не найден путь EXE.");
            if (!string.Equals(Path.GetFileName(target), "TorroTo.Launcher.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Для самообновления нужен опубликованный TorroTo.Launcher.exe.");
            // The footer text says self-update needs a single-file build. A DLL beside the EXE
            // means that layout is not in use, so the check stops without an error.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "TorroTo.Launcher.dll")))
            {
                FooterRightText.Text = "Самообновление доступно только в опубликованной single-file сборке";
                return;
            }
            if (MessageBox.Show(this, "Доступен лаунчер " + release.version + ". Скачать, закрыть окно и установить обновление?",
                "Обновление Emberfall", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                FooterRightText.Text = "Обновление лаунчера отложено";
                return;
            }
            // A throwaway file is written to and deleted from the EXE folder to prove the folder
            // is writable before any download; an access error lands in the catch with nothing
            // fetched.
            string directory = Path.GetDirectoryName(target)!;
            string probe = Path.Combine(directory, ".dn-write-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "test");
            File.Delete(probe);

            // Each attempt gets a fresh GUID-named work folder under local app data for the
            // payload, request, script and helper log.
            string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"TorroTo\Launcher\SelfUpdate\" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string payloadPath = Path.Combine(work, "launcher-new.exe");
            FooterRightText.Text = "Скачивание лаунчера " + release.version;
            // A separate client with redirects turned off, so the EXE comes only from the URI
            // checked above; a 3xx reply is not followed.
            using var downloader = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            downloader.Timeout = TimeSpan.FromMinutes(10);
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to
            // disk chunk by chunk instead of being buffered in memory.
            using (var exeResponse = await downloader.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                exeResponse.EnsureSuccessStatusCode();
                if ((int)exeResponse.StatusCode >= 300) throw new IOException("Перенаправление EXE запрещено.");
                long? length = exeResponse.Content.Headers.ContentLength;
                // A declared length must equal release.size. A missing Content-Length is allowed,
                // because the byte count below catches any mismatch.
                if (length.HasValue && length.Value != release.size)
                    throw new InvalidDataException("Размер HTTP-ответа не совпадает с релизом.");
                using var input = await exeResponse.Content.ReadAsStreamAsync(timeout.Token);
                using var output = new FileStream(payloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), timeout.Token)) > 0)
                {
                    received += read;
                    // The loop stops as soon as the stream passes the expected size, so the excess
                    // is never written.
                    if (received > release.size) throw new InvalidDataException("Файл превышает ожидаемый размер.");
                    await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                    // Integer percent: 5,000,000 of 20,000,000 bytes gives 500,000,000 /
                    // 20,000,000 = 25%.
                    FooterRightText.Text = $"Лаунчер: {received * 100 / release.size}%";
                }
                // A stream that ends early leaves the loop normally; this check catches that
                // truncated download.
                if (received != release.size) throw new InvalidDataException("Загрузка не завершена.");
            }
            // Hashing runs on a pool thread to keep the UI responsive. The comparison ignores case
            // because ComputeSha256 returns lowercase while the release may use capitals.
            if (!string.Equals(await Task.Run(() => ComputeSha256(payloadPath)), release.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 лаунчера не совпал. Текущий EXE не изменён.");
            using (var inspector = File.OpenRead(payloadPath))
                if (inspector.ReadByte() != 'M' || inspector.ReadByte() != 'Z') throw new InvalidDataException("Загружен не EXE.");
            string request = Path.Combine(work, "request.json");
            // The request carries this process id, the target EXE, the payload path and the
            // expected hash for the helper, written as UTF-8 without a byte-order mark.
            File.WriteAllText(request, JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId, target, payload = payloadPath, hash = release.sha256
            }), new UTF8Encoding(false));
            string script = Path.Combine(work, "apply.ps1");
            // The helper script is an embedded resource named with the namespace plus
            // ".ApplyUpdate.ps1". It is copied into the work folder before it runs.
            using (var embedded = typeof(MainWindow).Assembly.GetManifestResourceStream(typeof(MainWindow).Namespace + ".ApplyUpdate.ps1")
                ?? throw new IOException("Не встроен ApplyUpdate.ps1."))
            using (var output = File.Create(script)) await embedded.CopyToAsync(output);
            // Windows PowerShell is started by its full path in the system folder, with no window.
            // The execution policy is bypassed only for this one invocation.
            var processStart = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            processStart.ArgumentList.Add("-NoProfile"); processStart.ArgumentList.Add("-NonInteractive");
            processStart.ArgumentList.Add("-ExecutionPolicy"); processStart.ArgumentList.Add("Bypass");
            processStart.ArgumentList.Add("-File"); processStart.ArgumentList.Add(script);
            processStart.ArgumentList.Add("-RequestPath"); processStart.ArgumentList.Add(request);
            using var helper = Process.Start(processStart) ?? throw new IOException("Не запущен помощник обновления.");
            bool ready = false;
            // Polls up to 100 times at 100 ms, about ten seconds, for a "ready" file in the work
            // folder; if the helper exits first, the wait stops.
            for (int i = 0; i < 100; i++)
            {
                if (File.Exists(Path.Combine(work, "ready"))) { ready = true; break; }
                if (helper.HasExited) break;
                await Task.Delay(100);
            }
            // Without the marker the app stays open and points the user to the helper's log in the
            // work folder.
            if (!ready) throw new IOException("Помощник не подтвердил запуск. Проверьте update.log в " + work);
            started = true;
            // Cleared before Shutdown so that the Closing handler does not cancel the close.
            isUpdating = false;
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // A failed self-update is not fatal; the footer tells the user that the game and
            // patches still work.
            FooterRightText.Text = "Самообновление недоступно; игра и патчи доступны";
            MessageBox.Show(this, "Лаунчер не обновлён. Текущая версия сохранена.\n\n" + ex.Message,
                "Самообновление", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Skipped after a confirmed helper start, because the application is already shutting
            // down.
            if (!started)
            {
                isUpdating = false;
                ChooseGameButton.IsEnabled = true;
                // Update depends only on whether a path is chosen, while Play returns to the state
                // it had before the check.
                UpdateButton.IsEnabled = gameExe != null;
                PlayButton.IsEnabled = oldPlay;
            }
        }
    }

    /// <summary>
    /// Shape of the release JSON. The lowercase property names match the JSON keys directly,
    /// because no naming attributes or policy are applied.
    /// </summary>
    private sealed class LauncherRelease
    {
        public string version { get; set; } = "";
        public string url { get; set; } = "";
        public string sha256 { get; set; } = "";
        /// <summary>
        /// Exact byte count of the EXE, checked against Content-Length, the streamed total and the
        /// 512 MiB limit.
        /// </summary>
        public long size { get; set; }
    }

    // client-download.json: the full client ZIP and what it must match.
    private sealed class FullClientInfo
    {
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        /// <summary>
        /// Must be positive; DownloadClient_Click rejects zero or negative values before
        /// downloading.
        /// </summary>
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    // manifest.json: the patch files of the client; a missing list means nothing to update.
    private sealed class UpdateManifest
    {
        [JsonPropertyName("files")] public List<ManifestFileItem>? Files { get; set; }
    }

    // Path is relative to the client folder; an empty Url means the site root + "/" + Path.
    private sealed class ManifestFileItem
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        /// <summary>
        /// Zero or less turns off the size checks, both when comparing local files and after a
        /// download.
        /// </summary>
        [JsonPropertyName("size")] public long Size { get; set; }
        /// <summary>
        /// Optional when comparing existing files, but DownloadFileAsync refuses to install any
        /// file whose entry lacks a valid 64-digit hash.
        /// </summary>
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Asks where to save the full client ZIP, reads the client-download JSON and validates its
    /// link, size and hash. It then downloads to a ".download" file beside the target, which is
    /// moved into place only after DownloadFullClientAsync has verified it.
    /// </summary>
    private async void DownloadClient_Click(object sender, RoutedEventArgs e)
    {
        if (isUpdating) return;

        // OverwritePrompt is off because the overwrite question is asked below, after the ".zip"
        // ending is ensured.
        var dialog = new SaveFileDialog
        {
            Title = "Куда сохранить полный клиент Emberfall",
            Filter = "ZIP-архив полного клиента (*.zip)|*.zip",
            AddExtension = true,
            OverwritePrompt = false,
            FileName = "TorroTo-WoW-3.3.5a.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Prefers the user's Downloads folder when it exists; otherwise the profile folder set
        // above is used.
        if (Directory.Exists(downloads)) dialog.InitialDirectory = downloads;
        if (dialog.ShowDialog(this) != true) return;

        string destinationPath = Path.GetFullPath(dialog.FileName);
        // Forces a ".zip" ending, so "client" becomes "client.zip" and the overwrite check tests
        // the real target name.
        if (!destinationPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) destinationPath += ".zip";
        if (File.Exists(destinationPath) &&
            MessageBox.Show(this, "Файл с таким именем уже существует. Перезаписать его?",
                "Полный клиент", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        isUpdating = true;
        DownloadClientButton.IsEnabled = false;
        UpdateButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        ChooseGameButton.IsEnabled = false;
        updateCts = new CancellationTokenSource();
        // The temporary name sits beside the destination, so the final move stays within one
        // folder.
        string tempPath = destinationPath + ".download";

        try
        {
            LaunchStatus.Text = "Получение информации о полном клиенте…";
            ProgressDetailText.Text = "Запрос " + FullClientInfoUrl;
            UpdateProgressBar.Value = 0;
            ProgressPercentText.Text = "";

            using var infoResponse = await Http.GetAsync(FullClientInfoUrl, HttpCompletionOption.ResponseHeadersRead, updateCts.Token);
            infoResponse.EnsureSuccessStatusCode();
            string infoPayload = await infoResponse.Content.ReadAsStringAsync(updateCts.Token);
            FullClientInfo? info = JsonSerializer.Deserialize<FullClientInfo>(infoPayload);
            if (info == null || string.IsNullOrWhiteSpace(info.Url))
                throw new InvalidDataException("client-download.json не содержит корректную ссылку на архив.");
            // Only HTTPS links pass; unlike the self-update, any host is accepted here.
            if (!Uri.TryCreate(info.Url.Trim(), UriKind.Absolute, out Uri? archiveUri) || archiveUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("Ссылка на полный клиент должна использовать HTTPS.");
            if (info.Size <= 0)
                throw new InvalidDataException("В client-download.json требуется положительный размер ZIP в байтах.");
            if (!IsSha256Hex(info.Sha256))
                throw new InvalidDataException("В client-download.json отсутствует корректный SHA-256 архива.");

            LaunchStatus.Text = "Скачивание полного клиента…";
            ProgressDetailText.Text = Path.GetFileName(destinationPath);
            await DownloadFullClientAsync(archiveUri, tempPath, info.Size, info.Sha256, updateCts.Token);
            // Overwrite is true because the user has already confirmed replacing an existing file.
            File.Move(tempPath, destinationPath, true);
            UpdateProgressBar.IsIndeterminate = false;
            LaunchStatus.Text = "Полный клиент успешно скачан.";
            ProgressDetailText.Text = "Архив готов. Распакуйте его в удобную папку и выберите Wow.exe.";
            UpdateProgressBar.Value = 100; ProgressPercentText.Text = "100%";
            MessageBox.Show(this,
                "Полный клиент успешно скачан:\n\n" + destinationPath + "\n\nРаспакуйте ZIP-архив, затем нажмите «Выбрать Wow.exe».",
                "Загрузка завершена", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (updateCts.IsCancellationRequested)
        {
            LaunchStatus.Text = "Загрузка полного клиента отменена.";
        }
        catch (Exception ex)
        {
            // Nobody cancelled updateCts, so a cancellation here is a header or read timeout.
            string reason = ex is OperationCanceledException ? "сервер не отвечает, время ожидания истекло." : ex.Message;
            LaunchStatus.Text = "Ошибка загрузки полного клиента: " + reason;
            MessageBox.Show(this, "Не удалось скачать полный клиент:\n" + reason,
                "Ошибка загрузки", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Removes a partial or rejected download; after a successful move nothing is left to
            // delete. Deletion errors are ignored so the buttons are still restored.
            if (File.Exists(tempPath)) { try { File.Delete(tempPath); } catch { } }
            UpdateProgressBar.IsIndeterminate = false;
            isUpdating = false;
            DownloadClientButton.IsEnabled = true;
            ChooseGameButton.IsEnabled = true;
            // Buttons follow a fresh validation of the saved path rather than the old state, so a
            // client folder removed during a long download disables Update and Play.
            bool hasGame = gameExe != null && IsValidGamePath(gameExe);
            UpdateButton.IsEnabled = hasGame;
            PlayButton.IsEnabled = hasGame;
            updateCts?.Dispose();
            updateCts = null;
        }
    }

    /// <summary>
    /// Streams the archive to tempPath with a 1 MiB buffer and updates the bar and speed text, then
    /// checks the total size and SHA-256. It throws on any mismatch and leaves the temporary file
    /// for the caller to delete.
    /// </summary>
    private async Task DownloadFullClientAsync(Uri archiveUri, string tempPath, long expectedSize, string expectedSha256, CancellationToken ct)
    {
        string? directory = Path.GetDirectoryName(tempPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        // Has its own client with no overall timeout, so a large archive is not cut off by the
        // shared client's ten-minute limit; the two token sources below limit the waits instead.
        using var downloadHttp = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // Linked to ct so the caller's cancellation still applies; it also cancels itself if the
        // headers take longer than two minutes.
        using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headerTimeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var response = await downloadHttp.GetAsync(archiveUri, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token);
        response.EnsureSuccessStatusCode();
        long? totalBytesFromHeader = response.Content.Headers.ContentLength;
        // The progress total prefers the manifest size. The header length is used only if
        // expectedSize is not positive, and 0 if neither is available.
        long totalBytes = expectedSize > 0 ? expectedSize : totalBytesFromHeader ?? 0L;
        long totalRead = 0;

        using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
        {
            const int bufferSize = 1024 * 1024;
            using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);

            byte[] buffer = new byte[bufferSize];
            var speedTimer = Stopwatch.StartNew();
            while (true)
            {
                // CancelAfter restarts the timer before every read, so the five-minute limit
                // applies to one stalled read, not to the whole download.
                readTimeout.CancelAfter(TimeSpan.FromMinutes(5));
                int read = await contentStream.ReadAsync(buffer, 0, buffer.Length, readTimeout.Token);
                if (read == 0) break;

                totalRead += read;
                // Reading past the promised size aborts at once instead of writing the excess to
                // disk.
                if (expectedSize > 0 && totalRead > expectedSize)
                    throw new InvalidDataException("Сервер передал больше данных, чем указано в манифесте.");

                await fileStream.WriteAsync(buffer, 0, read, ct);
                // Capped at 100: 300 MiB read of 1200 MiB gives 25.
                double percent = Math.Min(100, totalRead / (double)totalBytes * 100);
                UpdateProgressBar.Value = percent;
                // Average MiB/s since the start: 300 MiB after 60 s shows 5.0. The 0.1 s floor
                // avoids dividing by almost zero on the first chunk.
                double speedMibPerSecond = totalRead / 1024.0 / 1024.0 / Math.Max(0.1, speedTimer.Elapsed.TotalSeconds);
                ProgressPercentText.Text = $"{(int)percent}% ({speedMibPerSecond:F1} МБ/с)";
            }

            // Flushed before the stream is closed, so the hash below reads every written byte.
            await fileStream.FlushAsync(ct);
        }

        LaunchStatus.Text = "Проверка SHA-256 полного клиента…";
        UpdateProgressBar.IsIndeterminate = true;

        // Catches a stream that ended before the promised size.
        if (expectedSize > 0 && totalRead != expectedSize)
            throw new InvalidDataException("Размер полного клиента не совпадает с client-download.json.");

        string actualHash = await Task.Run(() => ComputeSha256(tempPath), ct);
        if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 полного клиента не совпадает. Архив удалён, повторите загрузку.");
    }

    /// <summary>
    /// True only for exactly 64 hex digits of either case, the text form of a 32-byte SHA-256
    /// digest.
    /// </summary>
    private static bool IsSha256Hex(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               Regex.IsMatch(value, "^[a-fA-F0-9]{64}$");
    }

    private static Version NormalizeVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new Version(0, 0, 0, 0);

        value = value.Trim();
        int plus = value.IndexOf('+');
        if (plus >= 0) value = value.Substring(0, plus);

        string[] parts = value.Split('.');
        int GetPart(int index)
        {
            if (index >= parts.Length) return 0;
            return int.TryParse(parts[index], out int result) ? result : 0;
        }

        return new Version(GetPart(0), GetPart(1), GetPart(2), GetPart(3));
    }

    private static bool IsNewerLauncherVersion(string? remoteVersion)
    {
        Version current = NormalizeVersion(LauncherVersion);
        Version remote = NormalizeVersion(remoteVersion);
        return remote.CompareTo(current) > 0;
    }

    /// <summary>
    /// Patch run: fetches manifest.json and checks each listed file under the client folder by
    /// existence, then size, then hash. It collects the files that differ and downloads them one by
    /// one through DownloadFileAsync.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (isUpdating) return;
        if (gameExe == null || !IsValidGamePath(gameExe))
        {
            MessageBox.Show(this, "Сначала выберите путь к файлу Wow.exe.", "Клиент не выбран",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Refuses to run while any process named Wow is running, because the patch files it
        // replaces belong to that client.
        if (Process.GetProcessesByName("Wow").Length != 0)
        {
            MessageBox.Show(this, "Закройте игру перед обновлением патчей.", "Emberfall");
            return;
        }

        // Manifest paths are resolved relative to the folder that holds Wow.exe.
        string clientRoot = Path.GetDirectoryName(gameExe)!;
        isUpdating = true;
        UpdateButton.IsEnabled = false;
        PlayButton.IsEnabled = false;
        ChooseGameButton.IsEnabled = false;
        updateCts = new CancellationTokenSource();

        try
        {
            LaunchStatus.Text = "Получение манифеста обновлений с сайта…";
            ProgressDetailText.Text = "Запрос " + ManifestUrl;
            UpdateProgressBar.Value = 0;
            ProgressPercentText.Text = "";

            UpdateManifest? manifest;
            // A manifest failure gets its own message and returns early; the outer finally still
            // resets the flag and buttons.
            try
            {
                using var response = await Http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, updateCts.Token);
                response.EnsureSuccessStatusCode();
                string manifestPayload = await response.Content.ReadAsStringAsync(updateCts.Token);
                manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestPayload);
            }
            catch (Exception ex)
            {
                LaunchStatus.Text = "Ошибка загрузки манифеста: " + ex.Message;
                MessageBox.Show(this,
                    "Не удалось загрузить manifest.json с сервера:\n" + ex.Message +
                    "\n\nПроверьте, что файл доступен по адресу:\n" + ManifestUrl,
                    "Сервер обновлений", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A missing or empty file list means nothing to patch, so the game is playable
            // straight away.
            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
            {
                LaunchStatus.Text = "Манифест пуст. Обновления не требуются.";
                PlayButton.IsEnabled = true;
                return;
            }

            var filesToUpdate = new List<ManifestFileItem>();
            int totalFiles = manifest.Files.Count;
            for (int i = 0; i < totalFiles; i++)
            {
                ManifestFileItem item = manifest.Files[i];
                // SafeClientPath throws on any path that leaves the client folder, and the outer
                // catch then aborts the whole run.
                string localPath = SafeClientPath(clientRoot, item.Path);
                ProgressDetailText.Text = $"Проверка ({i + 1}/{totalFiles}): {Path.GetFileName(item.Path)}";
                // Progress here counts checked files: the 3rd of 12 shows 25%.
                UpdateProgressBar.Value = (double)(i + 1) / totalFiles * 100;
                ProgressPercentText.Text = $"{(int)UpdateProgressBar.Value}%";

                bool needsUpdate = false;
                if (!File.Exists(localPath))
                {
                    needsUpdate = true;
                }
                else
                {
                    // Size is compared first because it is cheap; a hash is computed only when the
                    // sizes match or no size is given.
                    if (item.Size > 0 && new FileInfo(localPath).Length != item.Size)
                        needsUpdate = true;
                    // Entries without a hash are judged by size alone, so a same-size file with
                    // different content is kept.
                    if (!needsUpdate && !string.IsNullOrWhiteSpace(item.Sha256))
                    {
                        string localHash = await Task.Run(() => ComputeSha256(localPath));
                        if (!string.Equals(localHash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                            needsUpdate = true;
                    }
                }

                if (needsUpdate) filesToUpdate.Add(item);
            }

            if (filesToUpdate.Count == 0)
            {
                LaunchStatus.Text = "Все файлы клиента актуальны! Можно играть.";
                ProgressDetailText.Text = "Проверка завершена. Все файлы в порядке.";
                UpdateProgressBar.Value = 100;
                ProgressPercentText.Text = "100%";
                PlayButton.IsEnabled = true;
                return;
            }

            LaunchStatus.Text = $"Требуется обновить файлов: {filesToUpdate.Count}. Начинаем загрузку…";
            for (int i = 0; i < filesToUpdate.Count; i++)
            {
                ManifestFileItem item = filesToUpdate[i];
                string localPath = SafeClientPath(clientRoot, item.Path);
                // An entry without a url is fetched from WebsiteUrl without its trailing slash,
                // plus "/" and the path with its leading slashes removed, so "/Data/x.mpq" becomes
                // ".../Data/x.mpq".
                string url = !string.IsNullOrWhiteSpace(item.Url)
                    ? item.Url
                    : WebsiteUrl.TrimEnd('/') + "/" + item.Path.TrimStart('/');
                ProgressDetailText.Text = $"Скачивание ({i + 1}/{filesToUpdate.Count}): {Path.GetFileName(item.Path)}";
                // Files download one after another. A failure stops the run, and files already
                // replaced stay updated.
                await DownloadFileAsync(url, localPath, item, updateCts.Token);
            }

            LaunchStatus.Text = "Обновление успешно завершено! Все патчи установлены.";
            ProgressDetailText.Text = "Готово к игре.";
            UpdateProgressBar.Value = 100;
            ProgressPercentText.Text = "100%";
            PlayButton.IsEnabled = true;
        }
        catch (OperationCanceledException) when (updateCts.IsCancellationRequested)
        {
            LaunchStatus.Text = "Обновление отменено.";
        }
        catch (Exception ex)
        {
            LaunchStatus.Text = "Ошибка обновления: " + ex.Message;
            MessageBox.Show(this, "Во время обновления произошла ошибка:\n" + ex.Message,
                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            isUpdating = false;
            // Update is re-enabled on every exit, while Play is turned on only by the success
            // paths above.
            UpdateButton.IsEnabled = true;
            ChooseGameButton.IsEnabled = true;
            updateCts?.Dispose();
            updateCts = null;
        }
    }

    /// <summary>
    /// Downloads one patch file to destinationPath plus ".tmp", checks its size and required
    /// SHA-256, then swaps it into place.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destinationPath, ManifestFileItem item, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        string tempPath = destinationPath + ".tmp";

        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        long? totalBytes = response.Content.Headers.ContentLength;
        using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
        {
            byte[] buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;
            var speedTimer = Stopwatch.StartNew();

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                totalRead += bytesRead;

                // Progress is shown only when the server sends a positive Content-Length;
                // otherwise the bar keeps its previous value.
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    double percent = (double)totalRead / totalBytes.Value * 100;
                    UpdateProgressBar.Value = percent;
                    double speedMibPerSecond = totalRead / 1024.0 / 1024.0 / Math.Max(0.1, speedTimer.Elapsed.TotalSeconds);
                    ProgressPercentText.Text = $"{(int)percent}% ({speedMibPerSecond:F1} МБ/с)";
                }
            }
        }

        try
        {
            if (item.Size > 0)
            {
                var info = new FileInfo(tempPath);
                if (info.Length != item.Size)
                    throw new InvalidDataException("Размер скачанного файла не совпадает с манифестом.");
            }
            // A valid hash is required here even though the comparison step can skip it, so a file
            // is installed only after its hash matches.
            if (!Regex.IsMatch(item.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("В манифесте отсутствует корректный SHA-256.");

            string actualHash = await Task.Run(() => ComputeSha256(tempPath), ct);
            if (!string.Equals(actualHash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 скачанного файла не совпадает. Старый файл сохранён.");

            if (File.Exists(destinationPath))
            {
                // An existing file is swapped with File.Replace, which keeps the previous version
                // as the file name plus ".bak".
                File.Replace(tempPath, destinationPath, destinationPath + ".bak", true);
            }
            else
            {
                File.Move(tempPath, destinationPath);
            }
        }
        finally
        {
            // After a successful move or replace the temporary file is gone; after a failed check
            // it is removed, and the old file stays as it was.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Maps a manifest path to a full path inside root. It refuses empty or rooted paths and paths
    /// containing a colon, anything that resolves outside root, and any directory or target file on
    /// the way that is a reparse point such as a symlink or junction.
    /// </summary>
    private static string SafeClientPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Недопустимый путь в манифесте.");
        // Root gets exactly one trailing separator, so "C:\Game" cannot prefix-match
        // "C:\GameOther". For example, "..\GameOther\x" resolves outside root and is refused.
        string baseRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments first, so "Data/../../x" ends outside root and fails
        // the StartsWith check.
        string combined = Path.GetFullPath(Path.Combine(baseRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(baseRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Путь выходит за пределы клиента.");
        var cursor = Path.GetDirectoryName(combined);
        // Walks up from the file's folder to root itself, checking each existing directory; the
        // loop ends once the cursor is shorter than root without its separator.
        while (cursor != null && cursor.Length >= baseRoot.TrimEnd(Path.DirectorySeparatorChar).Length)
        {
            if (Directory.Exists(cursor) && (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Папка клиента содержит ссылку/junction. Выберите обычную папку.");
            cursor = Path.GetDirectoryName(cursor);
        }
        if (File.Exists(combined) && (File.GetAttributes(combined) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Файл клиента является ссылкой.");
        return combined;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, 64 characters long; other readers may
    /// keep the file open at the same time.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        using var sha256 = SHA256.Create();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        byte[] hash = sha256.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Restores the saved game path if it still passes IsValidGamePath, then always runs the
    /// self-update check; read errors only change the status text.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(settingsFile))
            {
                var savedPath = File.ReadAllText(settingsFile, Encoding.UTF8).Trim();
                if (IsValidGamePath(savedPath))
                {
                    SetGamePath(savedPath);
                }
                else
                {
                    LaunchStatus.Text = "Сохранённый клиент не найден. Выберите Wow.exe заново.";
                }
            }
        }
        catch (Exception ex)
        {
            LaunchStatus.Text = "Не удалось прочитать сохранённый путь: " + ex.Message;
        }
        await CheckLauncherUpdateAsync();
    }

    /// <summary>
    /// Closing is cancelled while isUpdating is set, so downloads and file swaps are not cut off by
    /// closing the window.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Closing += (_, e) =>
        {
            if (isUpdating)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Дождитесь завершения обновления.", "Emberfall");
            }
        };
    }

    /// <summary>
    /// Accepts only a rooted, existing file named Wow.exe with a Data folder beside it; any
    /// exception from a malformed path yields false.
    /// </summary>
    private static bool IsValidGamePath(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!Path.IsPathRooted(path)) return false;
            if (!File.Exists(path)) return false;
            if (!string.Equals(Path.GetFileName(path), "Wow.exe", StringComparison.OrdinalIgnoreCase)) return false;
            return Directory.Exists(Path.Combine(Path.GetDirectoryName(path)!, "Data"));
        }
        catch 
        {
            return false;
        }
    }

    private void SetGamePath(string path)
    {
        // Stored as a full path; enabling Update and Play here is what unlocks them after a load
        // or a selection.
        gameExe = Path.GetFullPath(path);
        GamePathText.Text = Path.GetDirectoryName(gameExe);
        GamePathText.ToolTip = gameExe;
        UpdateButton.IsEnabled = true;
        PlayButton.IsEnabled = true;
        LaunchStatus.Text = "Клиент выбран. Нажмите «ОБНОВИТЬ» для проверки патчей или «ИГРАТЬ».";
    }

    private void ChooseGame_Click(object sender, RoutedEventArgs e)
    {
        if (isUpdating) return;
        var dialog = new OpenFileDialog
        {
            Title = "Выберите Wow.exe в папке клиента WoW 3.3.5a",
            Filter = "Клиент World of Warcraft (Wow.exe)|Wow.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) return;
        if (!IsValidGamePath(dialog.FileName))
        {
            MessageBox.Show(this,
                "Выберите именно Wow.exe. Рядом должна находиться папка Data.\nНе выбирайте Launcher.exe или установщик игры.",
                "Не подходит путь", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The path is applied before it is saved, so a save failure still leaves the game selected
        // for this session.
        SetGamePath(dialog.FileName);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
            File.WriteAllText(settingsFile, gameExe!, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Игра выбрана, но путь не удалось сохранить:\n" + ex.Message, "Настройки", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // Checked again at click time because the client may have moved since it was chosen; a
        // failed check also disables Play.
        if (gameExe == null || !IsValidGamePath(gameExe))
        {
            PlayButton.IsEnabled = false;
            LaunchStatus.Text = "Клиент не найден. Выберите Wow.exe заново.";
            return;
        }
        try
        {
            // Started through the shell with the client folder as its working directory; the
            // returned Process is disposed at once without waiting for it.
            using var _ = Process.Start(new ProcessStartInfo
            {
                FileName = gameExe,
                WorkingDirectory = Path.GetDirectoryName(gameExe)!,
                UseShellExecute = true
            });
            LaunchStatus.Text = "Игра запущена!";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось запустить игру:\n" + ex.Message, "Запуск", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenLink(string url)
    {
        try
        {
            // Shell execute hands the URL to the system's default handler for that link type.
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Не удалось открыть ссылку:\n" + ex.Message, "Браузер", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Site_Click(object sender, RoutedEventArgs e) => OpenLink(WebsiteUrl);
    private void Vk_Click(object sender, RoutedEventArgs e) => OpenLink(VkUrl);
}
