namespace Zalvoza.Core.Insight;

/// <summary>
/// What kind of file a path is, judged by its extension alone, and the glyph each kind is shown
/// with. The extension is all a disk map can afford to read per file.
/// </summary>
public static class FileTypes
{
    // An .exe is filed under System: most large ones are installed programs, and calling them
    // installers would invite deleting a program. Installers are the package formats only.
    private static readonly Dictionary<string, FileCategory> ByExt = Build(
        (FileCategory.Video, "mp4 mkv avi mov wmv flv webm m4v mpg mpeg m2ts mts 3gp vob"),
        (FileCategory.Audio, "mp3 wav flac aac ogg oga m4a wma opus aiff ape"),
        (FileCategory.Image, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng orf rw2 psd xcf svg ico"),
        (FileCategory.Document, "pdf doc docx xls xlsx ppt pptx odt ods odp rtf txt md csv epub djvu"),
        (FileCategory.Archive, "zip rar 7z tar gz tgz bz2 xz zst lz4 cab"),
        (FileCategory.DiskImage, "iso img vhd vhdx vmdk vdi qcow2 dmg wim esd"),
        (FileCategory.Installer, "msi msp msix msixbundle appx appxbundle msu deb rpm pkg snap flatpak"),
        (FileCategory.System, "exe dll sys so ko drv mui cat etl evtx pdb lib"));

    private static Dictionary<string, FileCategory> Build(params (FileCategory Cat, string Exts)[] groups)
    {
        var map = new Dictionary<string, FileCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cat, exts) in groups)
            foreach (var e in exts.Split(' ')) map[e] = cat;
        return map;
    }

    /// <summary>The category of a file by its extension; Other when the extension is unknown or
    /// absent.</summary>
    public static FileCategory Of(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Length > 1 && ByExt.TryGetValue(ext[1..], out var c) ? c : FileCategory.Other;
    }

    /// <summary>The glyph shown before a path. Every glyph is a two-column emoji, so the columns
    /// after it line up.</summary>
    public static string Icon(FileCategory c) => c switch
    {
        FileCategory.Video => "🎬",
        FileCategory.Audio => "🎵",
        FileCategory.Image => "📷",
        FileCategory.Document => "📄",
        FileCategory.Archive => "📦",
        FileCategory.DiskImage => "💿",
        FileCategory.Installer => "📥",
        FileCategory.System => "🔧",
        _ => "📎",
    };

    /// <summary>The glyph with the kind's word, for a column that names the type.</summary>
    public static string IconLabel(FileCategory c) => Icon(c) + " " + Resources.Strings.FileCategoryLabel(c);
}
