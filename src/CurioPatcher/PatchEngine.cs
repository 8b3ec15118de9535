/*
 * Brings a local folder in line with a remote XML manifest. Initialize downloads the manifest,
 * reads its version and compression, and loads the TargetCache. Start then runs PatchThread in the
 * background. PatchThread walks the manifest tree with ProcessFolder, which checks each listed
 * file against the cache or an MD5 hash, queues downloads for changed or missing files, and
 * deletes files and folders that are not listed. Downloads run concurrently, write to a .tmp file,
 * decompress into place and update the cache. PatchThread polls them for progress, then saves the
 * cache and raises PatchComplete. Initialize must run before Start, because PatchThread relies on
 * the fields it sets.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SevenZip.Compression.LZMA;

namespace CurioPatcher;

public class PatchEngine
{
    /// <summary>
    /// Caps both the number of concurrent downloads (through the semaphore) and the per-host
    /// connection limit set in ConfigureServicePoint.
    /// </summary>
    private const int ConnectionLimit = 20;
    private readonly Uri _patchBaseUri;
    private readonly string _patchStream;
    private readonly string _patchFolder;
    private readonly bool _forcePatch;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Holds one task per queued file. A task's result is true only when its file was downloaded,
    /// decompressed and recorded in the cache. Tasks are added during the folder walk and awaited
    /// after it finishes.
    /// </summary>
    private readonly List<Task<bool>> _downloadTasks = new();
    private readonly SemaphoreSlim _downloadSemaphore = new(ConnectionLimit);
    private readonly object _dataLock = new();
    /// <summary>
    /// Raw manifest text kept from Initialize so PatchThread can parse it again without refetching.
    /// </summary>
    private string? _manifestData;
    private string? _availableVersion;
    /// <summary>
    /// Stays null until Initialize gets as far as creating it.
    /// </summary>
    private TargetCache _targetCache;
    /// <summary>
    /// Becomes non-zero after any download fails. Tasks that acquire the semaphore later see it and
    /// return false without downloading.
    /// </summary>
    private long _downloadsFailed = 0;
    /// <summary>
    /// The byte and file totals grow as downloads are queued, so the percentage can drop while the
    /// walk is still running.
    /// </summary>
    private long _totalDownloadBytes;
    private long _downloadedBytes;
    private int _totalDownloadFiles;
    private int _downloadedFiles;
    /// <summary>
    /// Lowercased, and "lzma" when the manifest root has no compression attribute. One value
    /// applies to every file.
    /// </summary>
    private string? _compression;

    public string Status { get; private set; }
    public int ProgressCurrent { get; private set; }
    public int DownloadCurrent { get; private set; }
    public int ProgressTotal { get; private set; }
    public bool Succeeded { get; private set; }
    public event EventHandler? StatusChange;
    public event EventHandler? DownloadChange;
    public event EventHandler? PatchComplete;

    /// <summary>
    /// True when no cache was loaded or the cached version differs from the manifest. For example,
    /// a cache at "1.2" against a manifest at "1.3" needs a patch.
    /// </summary>
    public bool PatchNeeded => _targetCache is null || _targetCache.CurrentVersion != _availableVersion;

    public PatchEngine(Uri patchBaseUri, string patchStream, string patchFolder, bool force)
    {
        _patchBaseUri = patchBaseUri;
        _patchStream = patchStream;
        _patchFolder = patchFolder;
        ProgressCurrent = 0;
        DownloadCurrent = 0;
        // This is a placeholder until PatchThread replaces it with the manifest's fileCount.
        ProgressTotal = 100;
        _forcePatch = force;

        ConfigureServicePoint();
    }

    /// <summary>
    /// Changes process-wide ServicePointManager defaults, so every WebRequest-based call in the
    /// process is affected, not just this engine.
    /// </summary>
    private void ConfigureServicePoint()
    {
        // http://msdn.microsoft.com/en-us/library/system.net.servicepoint(v=vs.110).aspx

        WebRequest.DefaultWebProxy = null!;
        ServicePointManager.UseNagleAlgorithm = true;
        ServicePointManager.Expect100Continue = true;
        ServicePointManager.CheckCertificateRevocationList = true;
        ServicePointManager.DefaultConnectionLimit = ConnectionLimit;
        var sp = ServicePointManager.FindServicePoint(_patchBaseUri);
        sp.ConnectionLimit = ConnectionLimit;
        // Overrides the global Nagle setting for the patch host only, so small requests to it are
        // sent without delay.
        sp.UseNagleAlgorithm = false;
    }

    /// <summary>
    /// Runs synchronously. Any failure (network, bad XML, missing version attribute) is caught and
    /// only changes Status, and _targetCache then stays null. A document with no root returns
    /// silently.
    /// </summary>
    public void Initialize()
    {
        SetStatus("Downloading manifest");
        Succeeded = false;

        try
        {
            using (var webClient = new WebClient())
            {
                _manifestData = webClient.DownloadString(new Uri(_patchBaseUri, _patchStream + "/Manifest.xml"));
            }

            var manifestDoc = new XmlDocument();
            manifestDoc.LoadXml(_manifestData);
            if (manifestDoc.DocumentElement == null)
                return;
            _availableVersion = manifestDoc.DocumentElement.Attributes["version"]!.Value;
            var compressionAttrib = manifestDoc.DocumentElement.Attributes["compression"];
            _compression = compressionAttrib is not null ? compressionAttrib.Value.ToLower() : "lzma";

            // The cache file sits inside the patch folder, which is why ProcessFolder never
            // deletes "targetcache.xml".
            _targetCache = new TargetCache(Path.Combine(_patchFolder, "TargetCache.xml"));
        }
        catch (Exception ex)
        {
            SetStatus("Failed to fetch manifest");
            Trace.WriteLine("Failed to fetch manifest: " + ex.Message);
        }
    }

    private void SetStatus(string status)
    {
        Status = status;
        StatusChange?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Values above ProgressTotal are ignored, so the status never shows a count greater than the
    /// total.
    /// </summary>
    private void SetPatchStatus(int progress)
    {
        if (progress > ProgressTotal)
            return;

        ProgressCurrent = progress;
        Status = $"Checking files {ProgressCurrent}/{ProgressTotal}";
        StatusChange?.Invoke(this, EventArgs.Empty);
    }

    private void OnPatchComplete()
    {
        PatchComplete?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns at once. Results arrive only through the events, whose handlers run on the worker
    /// thread.
    /// </summary>
    public void Start()
    {
        _ = Task.Factory.StartNew(PatchThread);
    }

    private void PatchThread()
    {
        // A forced patch still verifies every file, even when the versions match.
        if (!PatchNeeded && !_forcePatch)
        {
            SetStatus("Software is up to date");
            Succeeded = true;
            OnPatchComplete();
            return;
        }

        var manifestDoc = new XmlDocument();
        try
        {
            manifestDoc.LoadXml(_manifestData);
        }
        catch (Exception ex)
        {
            SetStatus("Failed to load manifest");
            Trace.WriteLine("Exception: " + ex.Message);
            OnPatchComplete();
            return;
        }

        try
        {
            try
            {
                if (manifestDoc.DocumentElement?.Attributes is not null)
                {
                    // The manifest's fileCount sets the total. Once the counter reaches it,
                    // further file nodes no longer advance it.
                    ProgressTotal = Convert.ToInt32(manifestDoc.DocumentElement.Attributes["fileCount"].Value);
                    SetPatchStatus(0);
                    // Files are fetched from base/patch/{version}/ in a tree mirroring the
                    // manifest, while the manifest itself came from base/{stream}/.
                    ProcessFolder(manifestDoc.DocumentElement, new Uri(_patchBaseUri, "patch/" + manifestDoc.DocumentElement.Attributes["version"].Value + "/"), _patchFolder);

                    Trace.WriteLine($"COMPLETE! Waiting for {_downloadTasks.Count} Download Taks...");

                    // Supervised WaitAll for Download Status
                    int waitTimeout = 500;
                    // The status loop polls every 500 ms and keeps up to ten byte deltas. For
                    // example, four samples summing 8,388,608 bytes give 8388608 / (4 × 0.5) /
                    // 1048576 = 4.00 MB/s.
                    int tickCount = 0;
                    var rollingTransferRate = new Queue<long>(10);
                    var lastDownloadedBytes = _downloadedBytes;
                    // WaitAll with a timeout returns false while any task is pending. With no
                    // tasks queued it returns true at once and the loop is skipped.
                    while (!Task.WaitAll(_downloadTasks.ToArray(), waitTimeout))
                    {
                        tickCount += waitTimeout;

                        var currentDownloaded = _downloadedBytes;
                        if (rollingTransferRate.Count == 10)
                            rollingTransferRate.Dequeue();
                        rollingTransferRate.Enqueue(currentDownloaded - lastDownloadedBytes);
                        lastDownloadedBytes = currentDownloaded;
                        var downloadRate = (rollingTransferRate.Sum() / (rollingTransferRate.Count * (waitTimeout / 1000f))) / 1_048_576f;

                        Trace.WriteLine($"Downloading[{tickCount}]: {_downloadedFiles}/{_totalDownloadFiles} Files. {_downloadedBytes}/{_totalDownloadBytes} Bytes.");
                        SetStatus($"Downloading {_downloadedBytes / 1_048_576f:F1}/{_totalDownloadBytes / 1_048_576f:F1}MB @ {downloadRate:F2}MB/s");
                    }

                    if (_downloadTasks.Any(a => !a.IsCompleted))
                        Trace.WriteLine("Something's wrong: We finished the download WaitAll but there are incomplete tasks...");

                    // All() is true for an empty list, so a run that queued no downloads counts as
                    // a success.
                    if (_downloadTasks.All(x => x.Result))
                    {
                        // The new version is recorded only when every download succeeded, so a
                        // partial run is compared again on the next start.
                        _targetCache.CurrentVersion = _availableVersion;
                        Succeeded = true;
                        Trace.WriteLine("Software is up to date");
                        SetStatus("Software is up to date");
                    }
                    else
                    {
                        Trace.WriteLine("Something's wrong: We finished the download WaitAll but there are tasks with a False result");
                        SetStatus("Some update downloads failed");
                    }
                }
                else
                    SetStatus("Bad Manifest");
            }
            finally
            {
                // The cache is saved even after a failure, so entries for verified and downloaded
                // files carry over to the next run.
                _targetCache.Save();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Failed to process folder");
            Trace.WriteLine("Exception: " + ex.Message);
        }

        OnPatchComplete();
    }

    /// <summary>
    /// Recurses through Directory nodes, pairing each with its URI and local path. It queues
    /// downloads and deletes unlisted entries at each level, so the whole tree is handled in one
    /// pass.
    /// </summary>
    private void ProcessFolder(XmlNode currentNode, Uri currentUri, string currentFolder)
    {
        Trace.WriteLine($"Examining \"{currentFolder}\" with currentUri \"{currentUri}\" ");

        if (!Directory.Exists(currentFolder))
        {
            Directory.CreateDirectory(currentFolder);
            Trace.WriteLine("  - Directory Created");
        }

        // Names are lowercased so matching ignores case. The log and cache file names are
        // protected in every folder, not only the root.
        HashSet<string> manifestFiles = new HashSet<string>();
        manifestFiles.Add("output_log.txt");
        manifestFiles.Add("targetcache.xml");
        HashSet<string> manifestDirs = new HashSet<string>();

        var fileNodes = currentNode.SelectNodes("File");

        if (fileNodes is not null)
        {
            Stopwatch sw = new();

            foreach (XmlNode fileNode in fileNodes)
            {
                bool wasModified = false;

                if (ProgressCurrent < ProgressTotal)
                    SetPatchStatus(ProgressCurrent + 1);

                if (fileNode.Attributes?["name"] == null)
                    continue;
                var fileName = fileNode.Attributes["name"]!.Value;
                // The hash is compared with new Guid(md5 bytes), so the manifest must hold the MD5
                // written in Guid text form, whose first three groups are byte-swapped, rather
                // than as plain hex.
                var fileHash = Guid.Parse(fileNode.Attributes["hash"]!.Value);
                // The size only feeds progress figures. A missing size counts as 100 bytes.
                var fileSize = long.Parse(fileNode.Attributes["size"]?.Value ?? "100");
                var sourceFilename = Path.Combine(currentFolder, fileName);

                manifestFiles.Add(fileName.ToLower());
                // Keeps a file's .tmp name from being deleted as extra while its download may
                // still be writing it.
                manifestFiles.Add((fileName + ".tmp").ToLower());

                sw.Restart();
                Trace.WriteLine($"  {sw.ElapsedMilliseconds,5}ms File {sourceFilename}");

                if (File.Exists(sourceFilename))
                {
                    // Fast path: the file is not rehashed. It counts as unchanged only if both the
                    // cached hash matches the manifest and the write time is unchanged since it
                    // was cached.
                    var cacheItem = _targetCache.GetCacheItem(sourceFilename);
                    if (cacheItem is not null)
                    {
                        var lastWrite = File.GetLastWriteTime(sourceFilename).ToFileTime();
                        if (cacheItem.FileHash != fileHash || cacheItem.LastWrite != lastWrite)
                        {
                            wasModified = true;
                            Trace.WriteLine("        " + fileName + " is MODIFIED");
                        }
                    }
                    else
                    {
                        // With no cache entry, the file is hashed in full. A match is cached so
                        // the next run can take the fast path.
                        using (var md5 = MD5.Create())
                        {
                            using (var srcStream = File.OpenRead(sourceFilename))
                            {
                                var sourceFileHash = new Guid(md5.ComputeHash(srcStream));
                                Trace.WriteLine($"  {sw.ElapsedMilliseconds,5}ms - Hashed Bytes");
                                if (sourceFileHash != fileHash)
                                {
                                    wasModified = true;
                                    Trace.WriteLine("        " + fileName + " is MODIFIED");
                                }
                                else
                                    _targetCache.SetCacheItem(sourceFilename, File.GetLastWriteTime(sourceFilename).ToFileTime(), fileHash);
                            }
                        }

                    }
                }
                else
                {
                    wasModified = true;
                    Trace.WriteLine("        " + fileName + " is MISSING");
                }

                if (wasModified)
                {
                    // Files are requested with a ".dat" extension for "vww" and ".gz" for every
                    // other compression value.
                    var extension = _compression switch { "vww" => "dat", _ => "gz" };

                    var downloadUri = new Uri(currentUri, fileName + $".{extension}");
                    QueueDownload(downloadUri, sourceFilename, fileHash, fileSize);
                }
            }
        }

        // Print Files on Disk that were NOT in Manifest
        var diskFiles = Directory.GetFiles(currentFolder);
        // Anything on disk whose lowercased name is not in the set is deleted, and its cache entry
        // is removed using the same full-path key form that SetCacheItem uses.
        foreach (var file in diskFiles)
        {
            var shortName = Path.GetFileName(file).ToLower();
            if (manifestFiles.Contains(shortName))
                continue;
            Trace.WriteLine("  " + Path.GetFileName(file) + " is EXTRA");
            File.Delete(file);
            _targetCache.Remove(file);
        }

        // Subfolders are processed after this folder's files, so each level's downloads are queued
        // before its children's.
        var dirNodes = currentNode.SelectNodes("Directory");

        if (dirNodes is not null)
        {
            foreach (XmlNode dirNode in dirNodes)
            {
                if (dirNode.Attributes?["name"] == null)
                    continue;

                var thisSubDirName = dirNode.Attributes["name"]!.Value;
                manifestDirs.Add(thisSubDirName.ToLower());
                ProcessFolder(dirNode, new Uri(currentUri, thisSubDirName + "/"), Path.Combine(currentFolder, thisSubDirName));
            }
        }

        // Matches names made of 4-2-2 digit groups joined by hyphens, then an underscore and six
        // digits.
        var timestampRegex = new Regex(@"^\d{4}-\d{2}-\d{2}_\d{6}$", RegexOptions.IgnoreCase);

        // Print Directories on Disk that were NOT in Manifest
        var diskDirs = Directory.GetDirectories(currentFolder);
        foreach (var dir in diskDirs)
        {
            var shortName = (Path.GetFileName(dir) ?? string.Empty).ToLower();
            if (manifestDirs.Contains(shortName)) continue;

            // Unlisted folders named "gui" or matching that pattern are kept at every level. Any
            // other unlisted folder is deleted with all its contents.
            if (shortName == "gui" || timestampRegex.IsMatch(shortName))
                continue;

            Trace.WriteLine("  " + Path.GetFileName(dir) + " is EXTRA DIR");
            Directory.Delete(dir, true);
        }
    }

    private void QueueDownload(Uri downloadUri, string fileName, Guid manifestHash, long fileSize)
    {
        lock (_dataLock)
        {
            _totalDownloadBytes += fileSize;
            _totalDownloadFiles += 1;
            // The percentage is recomputed as the total grows. With 50 MB of 100 MB done it reads
            // 50, and queuing another 100 MB drops it to 25.
            DownloadCurrent = (int)((_downloadedBytes / (float)_totalDownloadBytes) * 100);
        }

        DownloadChange?.Invoke(this, EventArgs.Empty);

        Trace.WriteLine($"        Queueing download for {downloadUri} to {fileName}");
        _downloadTasks.Add(Task.Run(async () =>
        {
            try
            {
                // Waiting inside the try means the finally always releases the slot, including on
                // the early bail-out.
                await _downloadSemaphore.WaitAsync();

                // Bail when previous attempts have failed.
                if (Interlocked.Read(ref _downloadsFailed) > 0)
                    return false;

                var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
                // ResponseHeadersRead lets the body be streamed in blocks instead of being
                // buffered whole.
                var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                var tempFilename = fileName + ".tmp";

                int BlockSize = 65536; // 65536 / 1024 = 64
                var buffer = new byte[BlockSize];

                int readTotal = 0;
                int updateTotal = 0;

                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    // The download goes to a temporary file. The real file is written only by
                    // decompression.
                    using (var file = File.Create(tempFilename, BlockSize))
                    {
                        while (true)
                        {
                            var bytesRead = await stream.ReadAsync(buffer, 0, BlockSize);
                            if (bytesRead == 0)
                            {
                                lock (_dataLock)
                                    _downloadedBytes += updateTotal; // Flush any remaining bytes
                                break;
                            }

                            await file.WriteAsync(buffer, 0, bytesRead);
                            readTotal += bytesRead;

                            updateTotal += bytesRead;
                            // Progress is added in batches once at least 64 KiB has accumulated,
                            // which may take several smaller reads. Any remainder is added when
                            // the stream ends.
                            if (updateTotal >= BlockSize)
                            {
                                lock (_dataLock)
                                {
                                    _downloadedBytes += updateTotal;
                                    DownloadCurrent = (int)((_downloadedBytes / (float)_totalDownloadBytes) * 100);
                                }
                                DownloadChange?.Invoke(this, EventArgs.Empty);
                                updateTotal = 0;
                            }
                        }

                        file.Flush();
                    }
                }

                // The compression value decides the decoder for every file. Any value other than
                // these three writes no output, but the temp file is still deleted.
                switch (_compression)
                {
                    case "lzma":
                        DecompressLZMA(tempFilename, fileName);
                        break;
                    case "vww":
                        DecompressVWW(tempFilename, fileName);
                        break;
                    case "gzip":
                        DecompressGZIP(tempFilename, fileName);
                        break;
                }

                File.Delete(tempFilename);

                lock (_dataLock)
                {
                    // Records the new write time so the next run can take the fast path for this
                    // file.
                    _targetCache.SetCacheItem(fileName, File.GetLastWriteTime(fileName).ToFileTime(), manifestHash);
                    // Tops the count up from compressed to listed size. If the manifest says 100
                    // and 80 bytes were read, 20 is added, so the bytes reach the total exactly.
                    _downloadedBytes += (fileSize - readTotal);   // Increment Bytes to match total fileSize, just in case they don't match.
                    _downloadedFiles++;
                    DownloadCurrent = (int)((_downloadedBytes / (float)_totalDownloadBytes) * 100);
                }
                DownloadChange?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // Setting the flag stops downloads that have not yet started. Ones already running
                // carry on.
                Interlocked.Increment(ref _downloadsFailed);
                Trace.WriteLine($"  {fileName} Failed to download with {ex.GetType().Name}: {ex.Message}\r\n{ex.StackTrace}");
                return false;
            }
            finally
            {
                _downloadSemaphore.Release();
            }
        }));
    }


    /// <summary>
    /// Streams the gzip data from the temp file into a newly created destination, overwriting any
    /// existing file.
    /// </summary>
    private void DecompressGZIP(string sourceFilename, string destFilename)
    {
        using (FileStream compressedFileStream = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
        {
            using (FileStream decompressedFileStream = File.Create(destFilename))
            {
                using (GZipStream decompressionStream = new GZipStream(compressedFileStream, CompressionMode.Decompress))
                {
                    decompressionStream.CopyTo(decompressedFileStream);
                }
            }
        }
    }

    /// <summary>
    /// Decrypts with 128-bit Rijndael in its default CBC mode with PKCS7 padding, using a key and
    /// IV built from GUID bytes. The decrypted bytes are gunzipped straight into the destination
    /// without an intermediate file.
    /// </summary>
    private static void DecompressVWW(string sourceFilename, string destFilename)
    {
        using (Rijndael decryptor = Rijndael.Create())
        {
            decryptor.KeySize = 128;
            decryptor.Key = new Guid("00000000-0000-0000-0000-000000000000").ToByteArray();
            decryptor.IV = new Guid("00000000-0000-0000-0000-000000000000").ToByteArray();
            var transformDecrypt = decryptor.CreateDecryptor(decryptor.Key, decryptor.IV);

            using (FileStream compressedFileStream = new FileStream(sourceFilename, FileMode.Open, FileAccess.Read))
            {
                using (FileStream decompressedFileStream = new FileStream(destFilename, FileMode.Create))
                {
                    using (CryptoStream decryptedStream = new CryptoStream(compressedFileStream, transformDecrypt, CryptoStreamMode.Read))
                    {
                        using (GZipStream decompressionStream = new GZipStream(decryptedStream, CompressionMode.Decompress))
                        {
                            decompressionStream.CopyTo(decompressedFileStream, 65536);
                            decompressedFileStream.Flush();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Expects a 13-byte header: 5 bytes of LZMA decoder properties, then the uncompressed length
    /// as an Int64 in the platform's byte order, followed by the compressed stream.
    /// </summary>
    private static void DecompressLZMA(string inFile, string outFile)
    {
        SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();

        using (FileStream input = new FileStream(inFile, FileMode.Open))
        {
            using (FileStream output = new FileStream(outFile, FileMode.Create))
            {
                // Read the decoder properties
                byte[] properties = new byte[5];
                input.Read(properties, 0, 5);

                // Read in the decompress file size.
                byte[] fileLengthBytes = new byte[8];
                input.Read(fileLengthBytes, 0, 8);
                long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);

                // Decompress the file.
                decoder.SetDecoderProperties(properties);
                // The input size passed in is the whole file length, which includes the 13 header
                // bytes. The output length comes from the header.
                decoder.Code(input, output, input.Length, fileLength, null);
                output.Flush();
                output.Close();
            }
        }
    }
}
