using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zalvoza.Core.Update;

/// <summary>
/// Stažení, ověření a spuštění nové instalace aplikace:
///  1. soubor se stáhne (<c>GET /ZalvozaSetup-{verze}.exe</c>),
///  2. ověří se <b>podpis</b> souboru a jméno vydavatele v certifikátu,
///  3. spustí se <b>instalátor tiše</b>.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>Vydavatel musí být přesně tento ("CN=" + jméno z certifikátu).</summary>
    public const string ExpectedSubjectCn = "CN=Example Publisher";

    /// <summary>
    /// Tichá instalace.
    /// POZOR: argumenty Inno Setupu se oddělují MEZEROU, ne čárkou.
    /// </summary>
    public const string SilentArgs = "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>Volitelný restart aplikace po instalaci.</summary>
    public const string RestartArg = "/RESTARTAPP=1";

    /// <summary>Složka, do které se stahují instalační balíčky.</summary>
    public static string DownloadDir =>
        Path.Combine(Path.GetTempPath(), "ZalvozaUpdate");

    /// <summary>Přímá adresa instalátoru konkrétní verze.</summary>
    public static string BuildDownloadUrl(string version) =>
        $"{BaseUrl}/{LocalFileName(version)}";

    /// <summary>
    /// Výchozí adresa aktualizačního serveru. Proměnnou prostředí
    /// <c>ZALVOZA_UPDATE_BASE</c> ji lze přesměrovat na vlastní mirror či test.
    /// </summary>
    public static string BaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ZALVOZA_UPDATE_BASE");
            // The trailing slash is stripped so that BuildDownloadUrl never produces a double
            // slash. An unset or empty variable falls back to the default server.
            return string.IsNullOrEmpty(env) ? "https://updates.example" : env.TrimEnd('/');
        }
    }

    /// <summary>Jméno souboru instalátoru konkrétní verze v <see cref="DownloadDir"/>.</summary>
    public static string LocalFileName(string version) => $"ZalvozaSetup-{version}.exe";

    /// <summary>
    /// Argumenty pro instalátor. S <paramref name="restartApp"/> se po instalaci
    /// aplikace spustí znovu (<c>/RESTARTAPP=1</c>).
    /// </summary>
    public static string BuildInstallerArgs(bool restartApp) =>
        restartApp ? $"{SilentArgs} {RestartArg}" : SilentArgs;

    /// <summary>Shoduje se očekávaný hash s vypočteným?</summary>
    public static bool HashMatches(string? expected, string? actual)
    {
        // A missing or blank value on either side is a mismatch, so an absent expected hash never
        // passes.
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(actual)) return false;
        // Surrounding whitespace and case are ignored, so " AB12 " equals "ab12". This fits
        // FileSha256, which returns lowercase hex.
        return string.Equals(expected.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>SHA-256 souboru (malými hex znaky).</summary>
    public static string FileSha256(string path)
    {
        using var soubor = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(soubor)).ToLowerInvariant();
    }

    /// <summary>
    /// Soubory vhodné k úklidu: staré instalátory.
    /// <paramref name="keepFileName"/> (volitelně) zůstane — typicky instalátor,
    /// co se právě spustil.
    /// </summary>
    /// <remarks>Čistá funkce — jde otestovat bez sítě a bez Windows API.</remarks>
    public static IEnumerable<string> FilesToClean(IEnumerable<string> files,
                                                   string? keepFileName)
    {
        foreach (var cesta in files)
        {
            var jmeno = Path.GetFileName(cesta);
            // Only names of the form ZalvozaSetup-*.exe are candidates. Other files in the folder
            // are never yielded.
            if (!jmeno.StartsWith("ZalvozaSetup-", StringComparison.OrdinalIgnoreCase)
                || !jmeno.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
            // The kept name is compared with the file name alone, not the full path, ignoring
            // case.
            if (keepFileName is not null
                && string.Equals(jmeno, keepFileName, StringComparison.OrdinalIgnoreCase)) continue;
            yield return cesta;
        }
    }

    // --- Podepsání kódu (Windows trust API) -------------------------------
    // WinVerifyTrust ověří, že podpis existuje, sedí na obsah souboru
    // a jeho řetězec certifikátů platí.

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_SAFER_FLAG = 0x100;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        ref WintrustData pWVTData);

    /// <summary>
    /// The field order and types follow the native layout, because cbStruct is set from the
    /// marshalled size and the API reads the fields by position.
    /// </summary>
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// The layout must match the native structure field for field. Fields left at zero mean no
    /// policy callback, no SIP data and no signature settings.
    /// </summary>
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>Výsledek ověření podpisu: úspěch a popis pro uživatele.</summary>
    public sealed record SignatureResult(bool Ok, string Detail);

    /// <summary>
    /// Ověří digitální podpis souboru a jméno vydavatele v certifikátu.
    /// Stažený exe se spouští s právy správce.
    /// </summary>
    public static SignatureResult VerifySignature(string path)
    {
        if (!File.Exists(path)) return new SignatureResult(false, "soubor neexistuje");

        // The trust check runs before the certificate is read. This way the publisher name is
        // compared only on a file whose signature has already been checked.
        var verdict = WinVerifyTrustFile(path);
        if (verdict != 0)
            return new SignatureResult(false,
                $"WinVerifyTrust selhal (0x{verdict:X8}) — podpis chybí, " +
                "nesedí na obsah, nebo neplatí řetězec");

        try
        {
            using var cert = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(path));
            var subject = cert.Subject ?? "";
            // The subject is split into comma-separated parts and each part is trimmed. A part
            // must equal the expected CN as a whole, ignoring case, so a longer CN containing that
            // name does not match.
            var rdn = subject.Split(',').Select(s => s.Trim());
            if (!rdn.Any(s => string.Equals(s, ExpectedSubjectCn, StringComparison.OrdinalIgnoreCase)))
                return new SignatureResult(false, "podepsal někdo jiný: " + subject);
            return new SignatureResult(true,
                $"podepsáno {ExpectedSubjectCn}, platnost do {cert.NotAfter:d}");
        }
        catch (Exception ex)
        {
            // Any failure while reading the certificate is reported as a failed check, never
            // thrown, so the caller gets a single result to decide on.
            return new SignatureResult(false, "certifikát se nepodařilo přečíst: " + ex.Message);
        }
    }

    private static int WinVerifyTrustFile(string path)
    {
        var fileInfo = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // The file info has to sit in unmanaged memory because WintrustData holds it only as a raw
        // pointer in pFile.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            // The last argument is false because the block was just allocated and holds no old
            // structure to free.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG,
            };

            // The verify call returns 0 only when the signature is present, matches the file
            // contents and its chain is valid. Any other value is passed to the caller unchanged.
            var result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

            // A second call with the close action releases the state data the verify call left in
            // hWVTStateData. It runs whatever the verdict, before the result is returned.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);

            return result;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // made. FreeHGlobal alone would leak it.
            Marshal.DestroyStructure<WintrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <param name="staženo">bajty už stažené</param>
    /// <param name="celkem">celkem bajtů; 0 = délka neznámá</param>
    public delegate void ProgressCallback(long staženo, long celkem);

    /// <summary>
    /// Stáhne instalátor verze <paramref name="version"/> do <see cref="DownloadDir"/>.
    /// Teprve <b>dokončený</b> soubor dostane konečné jméno — rozdělané
    /// stažení se jmenuje <c>*.part</c> a <see cref="CleanupDownloads"/> ho
    /// sklidí.
    /// </summary>
    public static async Task<string> DownloadAsync(string version,
                                                   ProgressCallback? progress = null,
                                                   CancellationToken ct = default)
    {
        Directory.CreateDirectory(DownloadDir);
        var cil = Path.Combine(DownloadDir, LocalFileName(version));
        var rozdelane = cil + ".part";
        // A leftover .part file from an interrupted download is removed, so the new data never
        // appends to it.
        if (File.Exists(rozdelane)) File.Delete(rozdelane);

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalvozaTheCleaner");
        // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory
        // first.
        using var odpoved = await http.GetAsync(BuildDownloadUrl(version),
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        odpoved.EnsureSuccessStatusCode();

        // A missing Content-Length becomes 0, which the progress callback treats as an unknown
        // length.
        var celkem = odpoved.Content.Headers.ContentLength ?? 0;
        await using (var vstup = await odpoved.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var vystup = File.Create(rozdelane))
        {
            var buffer = new byte[81920];
            var hotovo = 0L;
            int n;
            while ((n = await vstup.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await vystup.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                hotovo += n;
                progress?.Invoke(hotovo, celkem);
            }
        }

        // The target name appears only after the whole body has been written and the streams are
        // closed. File.Move does not overwrite here, so any old target is deleted first.
        if (File.Exists(cil)) File.Delete(cil);
        File.Move(rozdelane, cil);
        return cil;
    }

    /// <summary>
    /// Spustí instalátor a vrátí řízení hned (instalace běží vedle).
    /// <c>runas</c> → Windows si vyžádá oprávnění správce.
    /// </summary>
    public static bool LaunchInstaller(string path, bool restartApp = true)
    {
        var launch = new ProcessStartInfo
        {
            FileName = path,
            Arguments = BuildInstallerArgs(restartApp),
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            // This returns as soon as the process has started. It does not wait for the
            // installation.
            return Process.Start(launch) is not null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // uživatel nepřijal UAC dotaz
        }
    }

    /// <summary>
    /// Smaže stažené instalátory a rozdělaná stažení. <paramref name="keepFileName"/>
    /// (volitelně) zůstane — typicky právě spuštěný instalátor.
    /// Vrací počet smazaných souborů.
    /// </summary>
    public static int CleanupDownloads(string? keepFileName = null)
    {
        try
        {
            if (!Directory.Exists(DownloadDir)) return 0;
            var smazáno = 0;
            foreach (var cesta in FilesToClean(Directory.GetFiles(DownloadDir), keepFileName))
            {
                // A failure to delete one file is skipped, so it neither stops the loop nor counts
                // toward the total.
                try { File.Delete(cesta); smazáno++; } catch { /* spuštěný instalátor smazat nelze — ok */ }
            }
            // Partial downloads are removed regardless of keepFileName, because FilesToClean only
            // matches .exe names.
            foreach (var cesta in Directory.GetFiles(DownloadDir, "*.part"))
            {
                try { File.Delete(cesta); smazáno++; } catch { }
            }
            return smazáno;
        }
        catch { return 0; }
    }
}
