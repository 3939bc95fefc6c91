/*
 * Converts a Word document package into a zip that holds a single content.xml template. Write
 * reads the document, numbering and style parts, then walks the body's paragraphs, tables and
 * block content controls, emitting paragraph and table elements. Every piece of text is appended
 * to one shared buffer, and each emitted content element points into that buffer by startOffset
 * and length. Formatting is resolved by merging document defaults, the basedOn style chain and
 * direct properties, with later layers replacing earlier ones. The style map, text buffer and list
 * counters fill up during Write, while GetLimitations is static and only reads the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Mellavex.Desktop
{
    internal sealed class UdfWriter
    {
        private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Keyed by styleId; if two styles share an id, the later one in styles.xml wins.
        /// </summary>
        private readonly Dictionary<string, XElement> styles = new Dictionary<string, XElement>();
        /// <summary>
        /// Holds all text of the output in document order, and paragraph content offsets index into
        /// it, so appending is the only allowed change.
        /// </summary>
        private readonly StringBuilder text = new StringBuilder();
        /// <summary>
        /// Maps a numId to nine level counters, where 0 means the level has not been used yet, so
        /// list numbering continues across paragraphs that share a numId.
        /// </summary>
        private readonly Dictionary<string, int[]> counters = new Dictionary<string, int[]>();
        private XElement defaults;
        /// <summary>
        /// Stays null when the package has no numbering part, which makes NumberingPrefix return an
        /// empty prefix.
        /// </summary>
        private XDocument numbering;

        internal void Write(string source, string target)
        {
            XDocument doc;
            using (ZipArchive package = ZipFile.OpenRead(source))
            {
                doc = Read(package, "word/document.xml");
                numbering = Read(package, "word/numbering.xml");
                XDocument styleDocument = Read(package, "word/styles.xml");
                if (styleDocument != null)
                {
                    defaults = styleDocument.Root.Element(Word + "docDefaults");
                    foreach (XElement item in styleDocument.Root.Elements(Word + "style"))
                    {
                        string id = (string)item.Attribute(Word + "styleId");
                        if (id != null) styles[id] = item;
                    }
                }
            }
            XElement body = doc == null ? null : doc.Root.Element(Word + "body");
            // A missing document part and a document without a body both end here.
            if (body == null) throw new InvalidDataException("Word belge gövdesi eksik.");
            XElement elements = new XElement("elements", new XAttribute("resolver", "hvl-default"));
            foreach (XElement block in body.Elements()) AddBlock(block, elements);
            // Ensures the output always holds at least one paragraph, even for an empty body.
            if (!elements.HasElements) AddParagraph(new XElement(Word + "p"), elements);
            // Only the last sectPr in document order is used, so the whole output gets one page
            // size and one set of margins.
            XElement section = body.Descendants(Word + "sectPr").LastOrDefault();
            XElement margin = section == null ? null : section.Element(Word + "pgMar");
            XElement size = section == null ? null : section.Element(Word + "pgSz");
            XElement page = new XElement("pageFormat",
                new XAttribute("mediaSizeName", "1"),
                new XAttribute("paperOrientation", Value(size, "orient") == "landscape" ? "0" : "1"),
                new XAttribute("headerFOffset", "20.0"), new XAttribute("footerFOffset", "20.0"));
            foreach (string side in new[] { "left", "right", "top", "bottom" }) {
                // Margins come in twips and are divided by 20 to give points, so the default of
                // 1440 becomes "72".
                page.SetAttributeValue(side + "Margin", Number(Number(margin, side, 1440) / 20));
            }
            // This must run after the blocks are added, because AddBlock fills the text buffer
            // that becomes the CDATA content here.
            XElement template = new XElement("template", new XAttribute("format_id", "1.8"),
                new XElement("content", new XCData(text.ToString())), new XElement("properties", page), elements,
                new XElement("styles", new[] { "default", "hvl-default" }.Select(name => new XElement("style",
                    new XAttribute("name", name), new XAttribute("family", "Times New Roman"), new XAttribute("size", "12")))));
            // Create mode opens the target with FileMode.CreateNew, so an existing target file
            // causes an IOException.
            using (ZipArchive package = ZipFile.Open(target, ZipArchiveMode.Create))
            using (Stream stream = package.CreateEntry("content.xml", CompressionLevel.Optimal).Open())
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XDocument(template).Save(writer);
        }

        private static XDocument Read(ZipArchive package, string name)
        {
            ZipArchiveEntry entry = package.GetEntry(name);
            // A missing part is not an error here, and callers decide what null means.
            if (entry == null) return null;
            const long maximum = 16L * 1024L * 1024L;
            // Entries larger than 16 MiB uncompressed are rejected before parsing, and the reader
            // settings below also forbid DTDs, disable external resolution and cap the character
            // count at the same limit.
            if (entry.Length > maximum) throw new InvalidDataException("Word XML boyutu desteklenmiyor.");
            using (Stream stream = entry.Open())
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maximum }))
                return XDocument.Load(reader);
        }

        private static string Value(XElement element, string name)
        {
            // Reads attributes in the WordprocessingML namespace only, and returns null when
            // either the element or the attribute is absent.
            return element == null ? null : (string)element.Attribute(Word + name);
        }

        private static double Number(XElement element, string name, double fallback)
        {
            double value;
            // Falls back when the attribute is missing or not a number, e.g. a gridCol without w
            // yields the 100.0 default.
            return double.TryParse(Value(element, name), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static string Number(double value)
        {
            // Drops trailing zeros and keeps up to three decimals, so 72.0 gives "72" and 70.8666
            // gives "70.867".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        internal static string GetLimitations(string source)
        {
            // Returns one note per line, with up to four lines; the first three depend on vertical
            // merges, numbered paragraphs and drawings, and the last note is always added.
            using (ZipArchive package = ZipFile.OpenRead(source))
            {
                XDocument doc = Read(package, "word/document.xml");
                if (doc == null) throw new InvalidDataException("Word belge gövdesi eksik.");
                List<string> items = new List<string>();
                if (doc.Descendants(Word + "vMerge").Any()) items.Add("Dikey hücre birleşimleri, ara kenarlıklar gizlenerek yaklaşık gösterilir; gerçek dikey birleştirme ve düşey hizalama doğrulanmamıştır.");
                if (doc.Descendants(Word + "numPr").Any()) items.Add("Desteklenen liste numaraları metne dönüştürülür; UDF'de otomatik yeniden numaralandırma yapılmaz.");
                if (doc.Descendants(Word + "drawing").Any()) items.Add("Belgedeki çizim ve resimler bu UDF dönüştürücüsünde henüz desteklenmiyor.");
                items.Add("Sayfa geçişleri ve resmî form yerleşimi UYAP Editörü'nde kontrol edilmelidir.");
                return string.Join("\n", items);
            }
        }

        private XElement Resolve(string id, string kind, HashSet<string> visited)
        {
            // The returned element is always a fresh copy, so callers may merge into it without
            // touching the style map.
            XElement result = new XElement(Word + kind);
            XElement style;
            // A null id, an id already on the chain, or an unknown id all yield the empty element,
            // and the visited set stops a loop such as A basedOn B basedOn A.
            if (id == null || !visited.Add(id) || !styles.TryGetValue(id, out style)) return result;
            // The base chain is merged first so that the style's own properties then override it.
            Merge(result, Resolve(Value(style.Element(Word + "basedOn"), "val"), kind, visited));
            Merge(result, style.Element(Word + kind));
            return result;
        }

        private static void Merge(XElement target, XElement properties)
        {
            if (properties == null) return;
            // Replacement is per child element name and not per attribute, so an ind holding only
            // firstLine replaces an earlier ind whole, and its left value is lost.
            foreach (XElement item in properties.Elements())
            {
                XElement old = target.Element(item.Name);
                if (old != null) old.Remove();
                target.Add(new XElement(item));
            }
        }

        private void AddBlock(XElement source, XElement target)
        {
            // Block elements other than paragraphs, tables and content controls, such as sectPr,
            // are skipped.
            if (source.Name == Word + "p") AddParagraph(source, target);
            else if (source.Name == Word + "tbl") AddTable(source, target);
            // A block-level content control holds its paragraphs and tables in sdtContent.
            else if (source.Name == Word + "sdt") foreach (XElement block in source.Elements(Word + "sdtContent").Elements()) AddBlock(block, target);
        }

        private void AddTable(XElement source, XElement target)
        {
            XElement props = source.Element(Word + "tblPr");
            XElement tableProperties = Resolve(Value(props == null ? null : props.Element(Word + "tblStyle"), "val"), "tblPr", new HashSet<string>());
            // Direct table properties are merged over the table style, and only tblBorders is read
            // from the result.
            Merge(tableProperties, props);
            double[] grid = source.Elements(Word + "tblGrid").Elements(Word + "gridCol").Select(column => Number(column, "w", 100.0)).ToArray();
            // The table itself is marked borderless, since each cell carries its own border
            // attributes.
            XElement table = new XElement("table", new XAttribute("columnCount", Math.Max(1, grid.Length)), new XAttribute("border", "borderNone"));
            // Grid widths stay in twips and are rounded with a minimum of 1, so "2000,3000".
            if (grid.Length > 0) table.SetAttributeValue("columnSpans", string.Join(",", grid.Select(width => Number(Math.Max(1.0, Math.Round(width))))));
            XElement[] rows = source.Elements(Word + "tr").ToArray();
            // These bit values match the top and bottom codes used in ApplyBorders.
            const int top = 2;
            const int bottom = 8;
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                XElement row = new XElement("row", new XAttribute("rowType", "dataRow"), new XAttribute("rowName", "row" + (rowIndex + 1)));
                List<string> widths = new List<string>();
                XElement[] cells = rows[rowIndex].Elements(Word + "tc").ToArray();
                XElement rowProperties = rows[rowIndex].Element(Word + "trPr");
                // gridBefore shifts the starting grid column of the row's first cell.
                int column = (int)Number(rowProperties == null ? null : rowProperties.Element(Word + "gridBefore"), "val", 0);
                for (int cellIndex = 0; cellIndex < cells.Length; cellIndex++)
                {
                    XElement cell = cells[cellIndex];
                    XElement cellProperties = cell.Element(Word + "tcPr");
                    int span = Math.Max(1, (int)Number(cellProperties == null ? null : cellProperties.Element(Word + "gridSpan"), "val", 1));
                    // Sums the grid columns the cell covers, e.g. with grid 2000,3000,4000 a cell
                    // at column 1 with gridSpan 2 gets 7000; past the end of the grid the sum is
                    // 0, and tcW is used instead.
                    double width = grid.Skip(column).Take(span).Sum();
                    if (width <= 0) width = Number(cellProperties == null ? null : cellProperties.Element(Word + "tcW"), "w", 100);
                    widths.Add(Number(Math.Max(1, Math.Round(width))));
                    XElement output = new XElement("cell");
                    ApplyBorders(output, tableProperties.Element(Word + "tblBorders"), cellProperties == null ? null : cellProperties.Element(Word + "tcBorders"), rowIndex, rows.Length, cellIndex, cells.Length);
                    XElement merge = cellProperties == null ? null : cellProperties.Element(Word + "vMerge");
                    if (merge != null)
                    {
                        // Reads back the mask that ApplyBorders just wrote.
                        int borders = output.Attribute("borderSpec") == null ? 0 : int.Parse(output.Attribute("borderSpec").Value, CultureInfo.InvariantCulture);
                        // A continuation cell (vMerge without restart) drops its top border so
                        // that it joins visually with the cell above.
                        if (Value(merge, "val") != "restart") borders &= ~top;
                        if (rowIndex + 1 < rows.Length)
                        {
                            int below = 0;
                            // Walks the next row's cells, adding up their spans to find the cell
                            // that starts at the same grid column; if that cell continues the
                            // merge, this cell drops its bottom border.
                            foreach (XElement other in rows[rowIndex + 1].Elements(Word + "tc"))
                            {
                                XElement otherProperties = other.Element(Word + "tcPr");
                                XElement otherMerge = otherProperties == null ? null : otherProperties.Element(Word + "vMerge");
                                if (below == column && otherMerge != null && Value(otherMerge, "val") != "restart") borders &= ~bottom;
                                below += Math.Max(1, (int)Number(otherProperties == null ? null : otherProperties.Element(Word + "gridSpan"), "val", 1));
                            }
                        }
                        // Setting the value to null removes borderSpec once no sides remain.
                        output.SetAttributeValue("borderSpec", borders == 0 ? null : borders.ToString(CultureInfo.InvariantCulture));
                        output.SetAttributeValue("border", borders == 0 ? "borderNone" : "borderCell");
                    }
                    foreach (XElement content in cell.Elements()) AddBlock(content, output);
                    // An empty cell still gets one empty paragraph, which adds a newline to the
                    // text buffer.
                    if (!output.HasElements) AddParagraph(new XElement(Word + "p"), output);
                    row.Add(output);
                    // Advances by the span so the next cell's grid position and width lookup stay
                    // aligned.
                    column += span;
                }
                row.SetAttributeValue("columnSpans", string.Join(",", widths));
                table.Add(row);
            }
            target.Add(table);
        }

        private static void ApplyBorders(XElement cell, XElement tableBorders, XElement cellBorders, int row, int rowCount, int column, int columnCount)
        {
            string[] names = { "top", "right", "bottom", "left" };
            // Bit flags for top, right, bottom and left, e.g. top plus bottom gives a mask of 10.
            int[] codes = { 2, 4, 8, 16 };
            int mask = 0;
            double width = 0, style = 3;
            for (int i = 0; i < names.Length; i++)
            {
                // A side on the table's outer edge uses the table's outer border, while inner
                // sides use insideH for top and bottom (even i) or insideV for left and right.
                bool edge = (i == 0 && row == 0) || (i == 1 && column == columnCount - 1) || (i == 2 && row == rowCount - 1) || (i == 3 && column == 0);
                // A cell border for a side takes precedence over any table border for that side.
                XElement border = cellBorders == null ? null : cellBorders.Element(Word + names[i]);
                if (border == null && tableBorders != null) border = tableBorders.Element(Word + (edge ? names[i] : i % 2 == 0 ? "insideH" : "insideV"));
                string value = Value(border, "val");
                if (value != null && value != "nil" && value != "none") {
                    // sz is in eighths of a point, so sz 4 gives 0.5; the width is the largest
                    // over all set sides, and a later dotted or dashed side overrides the style
                    // chosen for an earlier one.
                    mask |= codes[i]; width = Math.Max(width, Number(border, "sz", 4) / 8); if (value == "dotted") style = 2; else if (value == "dashed") style = 1;
                }
            }
            cell.SetAttributeValue("border", mask == 0 ? "borderNone" : "borderCell"); if (mask == 0) return;
            cell.SetAttributeValue("borderSpec", mask); cell.SetAttributeValue("borderWidth", Number(width));
            cell.SetAttributeValue("borderStyle", style == 1 ? "borderStyle-dashed" : style == 2 ? "borderStyle-dotted" : "borderStyle-plain");
        }

        private void AddParagraph(XElement source, XElement target)
        {
            XElement rawProperties = source.Element(Word + "pPr");
            // Paragraphs without pStyle resolve against the style with id "Normal".
            string style = Value(rawProperties == null ? null : rawProperties.Element(Word + "pStyle"), "val") ?? "Normal";
            XElement paragraphProperties = new XElement(Word + "pPr");
            XElement docDefault = defaults == null ? null : defaults.Elements(Word + "pPrDefault").Elements(Word + "pPr").FirstOrDefault();
            // Properties are layered from document defaults to the style chain to direct
            // properties, with the last layer winning per child element.
            Merge(paragraphProperties, docDefault); Merge(paragraphProperties, Resolve(style, "pPr", new HashSet<string>())); Merge(paragraphProperties, rawProperties);
            XElement paragraph = new XElement("paragraph");
            string align = Value(paragraphProperties.Element(Word + "jc"), "val");
            // center maps to 1, right to 2, both to 3, and anything else, including a missing jc,
            // to 0.
            paragraph.SetAttributeValue("Alignment", align == "center" ? 1 : align == "right" ? 2 : align == "both" ? 3 : 0);
            XElement ind = paragraphProperties.Element(Word + "ind");
            if (ind != null) {
                paragraph.SetAttributeValue("LeftIndent", Number(Number(ind, "left", 0) / 20));
                paragraph.SetAttributeValue("RightIndent", Number(Number(ind, "right", 0) / 20));
                // A hanging indent is a negative first-line offset, so hanging 360 twips gives
                // -18.
                paragraph.SetAttributeValue("FirstLineIndent", Number((Number(ind, "firstLine", 0) - Number(ind, "hanging", 0)) / 20));
            }
            XElement spacing = paragraphProperties.Element(Word + "spacing");
            if (spacing != null) {
                paragraph.SetAttributeValue("SpaceAbove", Number(Number(spacing, "before", 0) / 20));
                paragraph.SetAttributeValue("SpaceBelow", Number(Number(spacing, "after", 0) / 20));
                // For auto spacing, line is in 240ths of a line and is stored as extra spacing, so
                // 360 gives 0.5 and the default 240 gives 0; exact and atLeast rules emit no
                // LineSpacing.
                if (Value(spacing, "lineRule") == null || Value(spacing, "lineRule") == "auto") paragraph.SetAttributeValue("LineSpacing", Number(Number(spacing, "line", 240) / 240 - 1));
            }
            string prefix = NumberingPrefix(paragraphProperties.Element(Word + "numPr"));
            // The list prefix gets its own content element and is written into the buffer before
            // the runs.
            if (prefix.Length > 0) { paragraph.Add(new XElement("content", new XAttribute("startOffset", text.Length), new XAttribute("length", prefix.Length))); text.Append(prefix); }
            // Descendants also reaches runs nested in hyperlinks or inline content controls.
            foreach (XElement run in source.Descendants(Word + "r"))
            {
                StringBuilder buffer = new StringBuilder();
                foreach (XElement child in run.Elements()) {
                    if (child.Name == Word + "t") buffer.Append(child.Value); else if (child.Name == Word + "tab") buffer.Append('\t'); else if (child.Name == Word + "br" || child.Name == Word + "cr") buffer.Append('\n');
                }
                // Runs with no text, tab or break add nothing, so no zero-length content elements
                // are created.
                if (buffer.Length == 0) continue;
                // startOffset is taken before the buffer is appended below, so it marks where this
                // run's text begins.
                XElement content = new XElement("content", new XAttribute("startOffset", text.Length), new XAttribute("length", buffer.Length));
                XElement runProperties = new XElement(Word + "rPr");
                XElement runDefault = defaults == null ? null : defaults.Elements(Word + "rPrDefault").Elements(Word + "rPr").FirstOrDefault();
                // Run formatting is layered from defaults, to the paragraph style's rPr, to the
                // run's character style, to direct rPr.
                Merge(runProperties, runDefault); Merge(runProperties, Resolve(style, "rPr", new HashSet<string>())); XElement direct = run.Element(Word + "rPr");
                Merge(runProperties, Resolve(Value(direct == null ? null : direct.Element(Word + "rStyle"), "val"), "rPr", new HashSet<string>()));
                Merge(runProperties, direct);
                foreach (string name in new[] { "b", "i", "u" }) {
                    // A toggle without val counts as on; only "0", "false" or "none" turn it off.
                    XElement toggle = runProperties.Element(Word + name); if (toggle != null) content.SetAttributeValue(name == "b" ? "bold" : name == "i" ? "italic" : "underline", Value(toggle, "val") != "0" && Value(toggle, "val") != "false" && Value(toggle, "val") != "none" ? "true" : "false");
                }
                // Only the ascii font name is carried over.
                string family = Value(runProperties.Element(Word + "rFonts"), "ascii"); if (family != null) content.SetAttributeValue("family", family);
                // sz is in half-points, so 24 gives 12; Math.Round rounds halves to even, so 25
                // also gives 12.
                if (runProperties.Element(Word + "sz") != null) content.SetAttributeValue("size", Math.Max(1, (int)Math.Round(Number(runProperties.Element(Word + "sz"), "val", 24) / 2))); text.Append(buffer); paragraph.Add(content);
            }
            // Every paragraph ends with a newline in the buffer, covered by a content element of
            // length 1.
            paragraph.Add(new XElement("content", new XAttribute("startOffset", text.Length), new XAttribute("length", 1))); text.Append('\n');
            target.Add(paragraph);
        }

        private string NumberingPrefix(XElement properties)
        {
            if (properties == null || numbering == null) return "";
            string id = Value(properties.Element(Word + "numId"), "val");
            XElement instance = numbering.Root.Elements(Word + "num").FirstOrDefault(element => Value(element, "numId") == id);
            // numId "0" means numbering is turned off.
            if (instance == null || id == "0") return "";
            string abstractId = Value(instance.Element(Word + "abstractNumId"), "val");
            XElement definition = numbering.Root.Elements(Word + "abstractNum").FirstOrDefault(element => Value(element, "abstractNumId") == abstractId);
            int level = (int)Number(properties.Element(Word + "ilvl"), "val", 0);
            // Word list levels run 0 to 8, and the counters array has the same nine slots.
            if (definition == null || level < 0 || level > 8) return "";
            XElement lvl = definition.Elements(Word + "lvl").FirstOrDefault(element => Number(element, "ilvl", 0) == level);
            XElement lvlOverride = instance.Elements(Word + "lvlOverride").FirstOrDefault(element => Number(element, "ilvl", 0) == level);
            // A level inside lvlOverride replaces the whole abstract level definition.
            if (lvlOverride != null && lvlOverride.Element(Word + "lvl") != null) lvl = lvlOverride.Element(Word + "lvl");
            if (lvl == null) return "";
            int[] state; if (!counters.TryGetValue(id, out state)) counters[id] = state = new int[9];
            int start = (int)Number(lvl.Element(Word + "start"), "val", 1);
            // startOverride only matters the first time the level is used, because the next line
            // uses start only while the counter is 0.
            if (lvlOverride != null) start = (int)Number(lvlOverride.Element(Word + "startOverride"), "val", start);
            state[level] = state[level] == 0 ? start : state[level] + 1;
            // Deeper levels reset, so the levels 0,1,1,0,1 with "%1.%2." give 1.1., 1.2., then
            // 2.1.
            for (int i = level + 1; i < state.Length; i++) state[i] = 0;
            string format = Value(lvl.Element(Word + "numFmt"), "val");
            if (format == "none") return "";
            // Bullets ignore lvlText and counters, and any bullet level returns the same symbol.
            if (format == "bullet") return "• ";
            string pattern = Value(lvl.Element(Word + "lvlText"), "val") ?? "%1.";
            for (int i = 0; i <= level; i++) {
                // Placeholders %1 to %n are filled from the abstract definition even when
                // lvlOverride replaced the current level.
                XElement parent = definition.Elements(Word + "lvl").FirstOrDefault(element => Number(element, "ilvl", 0) == i);
                string parentFormat = Value(parent == null ? null : parent.Element(Word + "numFmt"), "val");
                // An ancestor level not yet used shows its start value rather than 0.
                int value = state[i] == 0 ? (int)Number(parent == null ? null : parent.Element(Word + "start"), "val", 1) : state[i];
                pattern = pattern.Replace("%" + (i + 1), FormatNumber(value, parentFormat));
            }
            return pattern + " ";
        }

        private static string FormatNumber(int value, string format)
        {
            if (format == "lowerLetter" || format == "upperLetter") {
                string result = "";
                // Bijective base 26, so 1 is A, 26 is Z, 27 is AA; for 28, (27 % 26) gives B, then
                // 27/26 = 1 gives A, so AB; zero or negative values give an empty string.
                for (int number = value; number > 0; number = (number - 1) / 26) result = (char)('A' + (number - 1) % 26) + result;
                return format == "lowerLetter" ? result.ToLowerInvariant() : result;
            }
            if (format == "lowerRoman" || format == "upperRoman") {
                int[] numbers = {1000,900,500,400,100,90,50,40,10,9,5,4,1}; string[] symbols = {"M","CM","D","CD","C","XC","L","XL","X","IX","V","IV","I"};
                // Greedy subtraction, e.g. 1994 gives M, CM, XC, IV; 0 gives an empty string.
                string result = ""; for (int i = 0; i < numbers.Length; i++) while (value >= numbers[i]) { result += symbols[i]; value -= numbers[i]; }
                return format == "lowerRoman" ? result.ToLowerInvariant() : result;
            }
            // Decimal and any format not handled above fall back to plain digits.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
