using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Zalvoza.Core.Insight;

/// <summary>
/// A plain workbook: one zip with a worksheet part per sheet and every string inline in its cell,
/// so no shared-string table or style sheet is needed. Rows are kept in memory; nothing reaches
/// the file until <see cref="Save"/>.
/// </summary>
public sealed class XlsxWriter
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Types = "http://schemas.openxmlformats.org/package/2006/content-types";
    private const string PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    private readonly List<Sheet> _sheets = new();

    /// <summary>One worksheet; each <see cref="Add"/> is the next row.</summary>
    public sealed class Sheet
    {
        internal Sheet(string name) => Name = name;
        public string Name { get; }
        internal List<object?[]> Rows { get; } = new();

        /// <summary>Numbers go in as numbers, anything else as its text; a null leaves the cell
        /// empty.</summary>
        public void Add(params object?[] cells) => Rows.Add(cells);
    }

    public Sheet AddSheet(string name)
    {
        // Excel refuses a name over 31 characters or with any of []:*?/\ in it.
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray());
        var sheet = new Sheet(clean.Length > 31 ? clean[..31] : clean);
        _sheets.Add(sheet);
        return sheet;
    }

    public void Save(string path)
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);

        Part(zip, "[Content_Types].xml", x =>
        {
            x.WriteStartElement("Types", Types);
            Element(x, Types, "Default", ("Extension", "rels"), ("ContentType", "application/vnd.openxmlformats-package.relationships+xml"));
            Element(x, Types, "Default", ("Extension", "xml"), ("ContentType", "application/xml"));
            Element(x, Types, "Override", ("PartName", "/xl/workbook.xml"),
                ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"));
            for (int i = 1; i <= _sheets.Count; i++)
                Element(x, Types, "Override", ("PartName", $"/xl/worksheets/sheet{i}.xml"),
                    ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"));
        });
        Part(zip, "_rels/.rels", x =>
        {
            x.WriteStartElement("Relationships", PackageRel);
            Element(x, PackageRel, "Relationship", ("Id", "rId1"), ("Type", Rel + "/officeDocument"), ("Target", "xl/workbook.xml"));
        });
        Part(zip, "xl/workbook.xml", x =>
        {
            x.WriteStartElement("workbook", Main);
            x.WriteAttributeString("xmlns", "r", null, Rel);
            x.WriteStartElement("sheets", Main);
            for (int i = 1; i <= _sheets.Count; i++)
            {
                x.WriteStartElement("sheet", Main);
                x.WriteAttributeString("name", Text(_sheets[i - 1].Name));
                x.WriteAttributeString("sheetId", i.ToString(CultureInfo.InvariantCulture));
                x.WriteAttributeString("id", Rel, "rId" + i);
                x.WriteEndElement();
            }
        });
        Part(zip, "xl/_rels/workbook.xml.rels", x =>
        {
            x.WriteStartElement("Relationships", PackageRel);
            for (int i = 1; i <= _sheets.Count; i++)
                Element(x, PackageRel, "Relationship", ("Id", "rId" + i), ("Type", Rel + "/worksheet"), ("Target", $"worksheets/sheet{i}.xml"));
        });
        for (int i = 1; i <= _sheets.Count; i++)
        {
            var sheet = _sheets[i - 1];
            Part(zip, $"xl/worksheets/sheet{i}.xml", x => WriteSheet(x, sheet));
        }
    }

    private static void WriteSheet(XmlWriter x, Sheet sheet)
    {
        x.WriteStartElement("worksheet", Main);
        x.WriteStartElement("sheetData", Main);
        for (int r = 0; r < sheet.Rows.Count; r++)
        {
            x.WriteStartElement("row", Main);
            x.WriteAttributeString("r", (r + 1).ToString(CultureInfo.InvariantCulture));
            var cells = sheet.Rows[r];
            for (int c = 0; c < cells.Length; c++)
            {
                if (cells[c] is not { } value) continue;
                x.WriteStartElement("c", Main);
                x.WriteAttributeString("r", Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture));
                if (value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal)
                {
                    // A number cell is the default type; the value is written the invariant way.
                    x.WriteElementString("v", Main, Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    x.WriteAttributeString("t", "inlineStr");
                    x.WriteStartElement("is", Main);
                    x.WriteStartElement("t", Main);
                    x.WriteAttributeString("xml", "space", null, "preserve");
                    x.WriteString(Text(Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""));
                    x.WriteEndElement();
                    x.WriteEndElement();
                }
                x.WriteEndElement();
            }
            x.WriteEndElement();
        }
    }

    /// <summary>A, B, … Z, AA, AB, … for a zero-based column.</summary>
    private static string Column(int index)
    {
        var s = "";
        for (int n = index + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    /// <summary>
    /// Drops the characters XML 1.0 cannot carry at all. A Linux file name may hold control
    /// characters, and one of them would make the whole workbook unreadable.
    /// </summary>
    private static string Text(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (XmlConvert.IsXmlChar(s[i])) sb.Append(s[i]);
            // An emoji is a surrogate pair: IsXmlChar rejects each half, the pair is fine.
            else if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i])) sb.Append(s, i++, 2);
        }
        return sb.ToString();
    }

    private static void Element(XmlWriter x, string ns, string name, params (string Name, string Value)[] attributes)
    {
        x.WriteStartElement(name, ns);
        foreach (var (n, v) in attributes) x.WriteAttributeString(n, v);
        x.WriteEndElement();
    }

    /// <summary>Writes one XML part; the root element opened by <paramref name="body"/> is closed
    /// by WriteEndDocument.</summary>
    private static void Part(ZipArchive zip, string name, Action<XmlWriter> body)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var x = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        x.WriteStartDocument(true);
        body(x);
        x.WriteEndDocument();
    }
}
