/*
 * Scans a single file or a directory tree for threats. It flags files that have an executable
 * extension and a name containing a suspicious word, and it matches their SHA-256 hex digest
 * against a signature table loaded once from signatures.json in the install directory. ScanAsync
 * uses either the given file or a depth-first walk from EnumerateSafe and passes each path to
 * AnalyzeFile, which appends findings to a shared list that decides the result flag. ScanFullAsync
 * runs that scan over the user profile and yields one progress record. QuarantineAsync moves a
 * file into the Quarantine folder under a random id and writes a JSON metadata file beside it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Core.Storage;
using CALDEBEX.Security;

namespace CALDEBEX.Optimizer;

/// <summary>
/// Detecta amenazas mediante heurística de nombre y firmas locales.
/// </summary>
public sealed class ThreatScannerService : IThreatScanner
{
    /// <summary>
    /// Compared with the lowercased Path.GetExtension result, which includes the leading dot, so
    /// entries must be lowercase with a dot; "setup.EXE" yields ".exe" and matches.
    /// </summary>
    private static readonly string[] ExecutableExtensions =
    [
        ".exe", ".bat", ".cmd", ".scr", ".vbs", ".js", ".ps1",
        ".msi", ".com", ".pif", ".hta", ".jar"
    ];

    /// <summary>
    /// Matched as substrings of the lowercased file name, so "crackme.exe" and "mycrack.bat" both
    /// match; only files whose extension is in ExecutableExtensions are checked.
    /// </summary>
    private static readonly string[] SuspiciousNames =
    [
        "virus", "malware", "keygen", "crack", "trojan", "ransom"
    ];

    private readonly IDefenderService? _defender;
    /// <summary>
    /// Built with an OrdinalIgnoreCase comparer, so the uppercase digests from ComputeSha256 match
    /// lowercase digests written in the file.
    /// </summary>
    private readonly IReadOnlyDictionary<string, SignatureEntry> _signatures;
    private readonly string _quarantinePath;
    private readonly string _signaturesPath;

    public ThreatScannerService(IDefenderService? defender = null)
    {
        _defender = defender;

        var baseDir = CALDEBEXStoragePaths.InstallDirectory;
        _quarantinePath = Path.Combine(baseDir, "Quarantine");
        _signaturesPath = Path.Combine(baseDir, "signatures.json");
        // Signatures are read once here; later edits to the file are not seen by this instance.
        _signatures = LoadSignatures(_signaturesPath);
    }

    private sealed record SignatureEntry(string Name, RiskLevel Risk);

    private sealed class SignatureFileEntry
    {
        public string? Sha256 { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Used when the JSON omits the property; LoadSignatures also falls back to Medium when the
        /// value does not parse.
        /// </summary>
        public string Risk { get; set; } = "Medium";
    }

    public Task<ScanResult> ScanAsync(string path, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var threats = new List<ThreatInfo>();

            // A path that is neither a file nor a directory gives an empty, negative result
            // instead of an exception.
            if (!Directory.Exists(path) && !File.Exists(path))
                return new ScanResult(false, threats);

            IEnumerable<string> files;

            if (File.Exists(path))
            {
                files = [path];
            }
            else
            {
                // Enumeration is lazy, so directories are walked only as the foreach below pulls
                // paths.
                files = EnumerateSafe(path, cancellationToken);
            }

            foreach (var file in files)
            {
                // Cancellation ends the task with OperationCanceledException, and findings
                // gathered so far are discarded.
                cancellationToken.ThrowIfCancellationRequested();
                AnalyzeFile(file, threats, cancellationToken);
            }

            // One file can add two entries, one from the heuristic and one from a signature match.
            return new ScanResult(threats.Count > 0, threats);
        }, cancellationToken);
    }

    public async IAsyncEnumerable<ScanProgress> ScanFullAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // A single progress record is emitted only after the whole profile scan finishes, carrying
        // 1, the threat count and the scanned path.
        var result = await ScanAsync(userProfile, cancellationToken);
        yield return new ScanProgress(1, result.Threats.Count, userProfile);
    }

    public Task<bool> QuarantineAsync(string path, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                if (!File.Exists(path))
                    return false;

                Directory.CreateDirectory(_quarantinePath);

                var id = Guid.NewGuid().ToString("N");
                var payloadPath = Path.Combine(_quarantinePath, id + ".qnt");
                // The move comes first, so the hash is taken from the quarantined copy; if a later
                // step throws, the file stays under its new name and the method returns false.
                File.Move(path, payloadPath);

                string? sha = null;
                string? protectedPath = null;

                // Hash for later restore verification (read-only; no execution).
                try
                {
                    // If hashing fails, Sha256 is stored as null and quarantine still proceeds.
                    sha = ComputeSha256(payloadPath);
                }
                catch
                {
                    // best-effort
                }

                // Encrypt original path with DPAPI (Windows only).
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        protectedPath = DpapiHelper.ProtectString(path);
                    }
                    catch
                    {
                        // Fall back to storing the plain path.
                    }
                }

                // Exactly one path field is set: the plain path is stored only when DPAPI
                // protection was skipped (non-Windows) or threw.
                var meta = new QuarantineMetadata(id, protectedPath, protectedPath is null ? path : null, sha, DateTime.UtcNow);
                var metaPath = Path.Combine(_quarantinePath, id + ".json");
                File.WriteAllText(metaPath, JsonSerializer.Serialize(meta));

                return true;
            }
            catch
            {
                // Any failure, such as a locked file or an access error during the move or the
                // write, returns false instead of throwing.
                return false;
            }
        }, cancellationToken);
    }

    private void AnalyzeFile(string file, List<ThreatInfo> threats, CancellationToken cancellationToken)
    {
        try
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileName(file).ToLowerInvariant();

            var isExecutable = ExecutableExtensions.Contains(ext);

            if (isExecutable && SuspiciousNames.Any(n => name.Contains(n)))
            {
                threats.Add(new ThreatInfo(file, "Heurística", "Nombre sospechoso", RiskLevel.Medium));
            }

            // Local signature hash match (case-insensitive).
            if (isExecutable && _signatures.Count > 0)
            {
                var sha = ComputeSha256(file);
                if (_signatures.TryGetValue(sha, out var entry))
                {
                    threats.Add(new ThreatInfo(file, "Firma local", entry.Name, entry.Risk));
                }
            }
        }
        catch
        {
            // Best effort - ignore individual file errors
        }
    }

    private static IReadOnlyDictionary<string, SignatureEntry> LoadSignatures(string path)
    {
        // The map is returned even for missing, null or corrupted input, leaving the scanner with
        // name heuristics only.
        var map = new Dictionary<string, SignatureEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path))
                return map;

            using var stream = File.OpenRead(path);
            var list = JsonSerializer.Deserialize<List<SignatureFileEntry>>(stream);
            if (list is null)
                return map;

            foreach (var s in list)
            {
                // Entries lacking a hash or a name are skipped; a repeated hash, in any letter
                // case, overwrites the earlier entry.
                if (string.IsNullOrWhiteSpace(s.Sha256) || string.IsNullOrWhiteSpace(s.Name))
                    continue;

                var risk = Enum.TryParse<RiskLevel>(s.Risk, ignoreCase: true, out var parsed) ? parsed : RiskLevel.Medium;
                map[s.Sha256] = new SignatureEntry(s.Name!, risk);
            }
        }
        catch
        {
            // Ignore corrupted local signature file.
        }

        return map;
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Convert.ToHexString produces 64 uppercase hex characters for a SHA-256 digest.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    private sealed record QuarantineMetadata(
        string Id,
        string? OriginalPathProtected,
        string? OriginalPathPlain,
        string? Sha256,
        DateTime QuarantinedAtUtc);

    private static IEnumerable<string> EnumerateSafe(string root, CancellationToken cancellationToken)
    {
        // Avoid symlink/reparse-point traversal by skipping such directories.
        var pending = new Stack<string>();
        // An explicit stack gives a depth-first walk without recursion; directories are popped
        // last-in, first-out.
        pending.Push(root);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dir = pending.Pop();

            IEnumerable<string>? children = null;
            try
            {
                // A directory whose subdirectories cannot be listed still has its files attempted
                // below.
                children = Directory.EnumerateDirectories(dir);
            }
            catch
            {
                // ignore
            }

            if (children is not null)
            {
                foreach (var child in children)
                {
                    try
                    {
                        var attrs = File.GetAttributes(child);
                        // Symlinks and junctions are not pushed, which keeps the walk from looping
                        // or leaving the root; their contents are not scanned.
                        if ((attrs & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch
                    {
                        // A child whose attributes cannot be read is skipped as well.
                        continue;
                    }

                    pending.Push(child);
                }
            }

            IEnumerable<string>? files = null;
            try
            {
                // Files are yielded after the subdirectories are pushed, so each directory's own
                // files come before those of its children.
                files = Directory.EnumerateFiles(dir);
            }
            catch
            {
                // ignore
            }

            if (files is not null)
            {
                foreach (var f in files)
                    yield return f;
            }
        }
    }
}
