/*
 * Exports a prepared Word document to a user-chosen .docx, .udf or .pdf file, and also offers
 * direct PDF conversion helpers for Word and spreadsheet files. ShowSaveDialog picks the source
 * and destination, and ConfirmFormat gates UDF output. It then calls Export, which validates the
 * paths, builds the result in a fresh temporary folder, copies it to a pending file beside the
 * target and swaps it in. PDF output is produced by driving Word through late-bound COM, and
 * spreadsheets go through Excel the same way.
 */
namespace Mellavex.Desktop;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

public static class DocumentExportService
{
    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Any cancel returns before anything is written. Failures are recorded and shown to the user
    /// instead of being rethrown, and the wait cursor is reset in finally whether the export
    /// succeeds or not.
    /// </summary>
    public static void ShowSaveDialog(Form owner)
    {
        string source;
        // The open dialog is disposed before the save dialog appears, and only the chosen path is
        // kept.
        using (var open = new OpenFileDialog { Title = "Dışa aktarılacak hazırlanmış Word belgesi", Filter = "Word belgesi|*.docx", InitialDirectory = ArchivePaths.Root })
        {
            if (open.ShowDialog(owner) != DialogResult.OK) return;
            source = open.FileName;
        }

        using var save = new SaveFileDialog
        {
            Title = "Farklı kaydet",
            Filter = "Word belgesi (*.docx)|*.docx|UYAP belgesi (*.udf)|*.udf|PDF belgesi (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(source),
            AddExtension = true,
            OverwritePrompt = true
        };
        if (save.ShowDialog(owner) != DialogResult.OK) return;
        // Only a .udf destination can stop the flow here, and it does so before the wait cursor or
        // any write.
        if (!ConfirmFormat(owner, source, save.FileName)) return;
        try
        {
            owner.UseWaitCursor = true;
            Export(source, save.FileName);
            UiNotice.Show(owner, "Belge başarıyla kaydedildi.", Brand.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        catch (Exception ex)
        {
            RuntimeHost.RecordError(ex);
            UiNotice.Show(owner, ex.Message, "Belge kaydedilemedi", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        finally
        {
            owner.UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Checks run in order: supported extension, existing source, then same-path. The same-path
    /// test ignores case, so C:\A\x.docx and c:\a\X.DOCX count as one file. A .docx onto itself
    /// returns with no work because the content would be unchanged. Other formats onto the source
    /// are refused.
    /// </summary>
    public static void Export(string source, string destination)
    {
        var target = Path.GetFullPath(destination);
        // Lowercased so that ".PDF" or ".Udf" are accepted like their lowercase forms.
        var extension = Path.GetExtension(target).ToLowerInvariant();
        if (extension != ".docx" && extension != ".udf" && extension != ".pdf")
            throw new NotSupportedException("Desteklenmeyen belge türü.");
        if (!File.Exists(source))
            throw new FileNotFoundException("Kaynak Word belgesi bulunamadı.", source);
        if (string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase))
        {
            if (extension == ".docx") return;
            throw new IOException("Kaynak dosya üzerine dönüştürme yapılamaz.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A new GUID per call gives each export its own folder, so two exports never share
        // intermediate files.
        var working = Path.Combine(RuntimeHost.Root, "temp", "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(working);
        // The working folder is removed when the export ends, whether it succeeds or fails.
        try
        {
            var output = Path.Combine(working, "document" + extension);
            if (extension == ".docx") File.Copy(source, output);
            else if (extension == ".udf") WriteUdf(source, output);
            else ConvertPdf(source, output);

            // A zero-length check catches a converter that created the file but wrote nothing into
            // it.
            if (!File.Exists(output) || new FileInfo(output).Length == 0L)
                throw new IOException("Çıktı dosyası oluşmadı.");

            // The pending copy sits beside the target, so an existing target stays untouched until
            // the copy is complete. If the target exists, File.Replace swaps it in and keeps the
            // old file, for example report.pdf becomes report.pdf.previous.
            var pending = target + "." + Guid.NewGuid().ToString("N") + ".pending";
            File.Copy(output, pending);
            if (File.Exists(target))
            {
                File.Replace(pending, target, target + ".previous");
                return;
            }
            File.Move(pending, target);
        }
        finally { Directory.Delete(working, true); }
    }

    /// <summary>
    /// Returns true without any UI for every extension other than .udf. For .udf it lists the
    /// limitations reported by UdfWriter for this source and returns true only when the user
    /// answers Yes.
    /// </summary>
    public static bool ConfirmFormat(IWin32Window owner, string source, string destination)
    {
        if (!string.Equals(Path.GetExtension(destination), ".udf", StringComparison.OrdinalIgnoreCase)) return true;
        return UiNotice.Show(owner, "UDF desteği deneysel; biçim eşdeğerliği henüz tamamlanmadı.\n\n" + UdfWriter.GetLimitations(source) + "\n\nBu sınırlamalarla dışa aktarılsın mı?", "UDF biçim uyarısı", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
    }

    /// <summary>
    /// Runs the Word conversion and then PdfPipeline.FinalizeGenerated on the result.
    /// </summary>
    public static void ConvertPdf(string source, string target)
    {
        ConvertPdfWithWord(source, target, true);
    }

    /// <summary>
    /// Same as ConvertPdf but leaves Word's output without the finalize step.
    /// </summary>
    public static void ConvertPdfRaw(string source, string target)
    {
        ConvertPdfWithWord(source, target, false);
    }

    /// <summary>
    /// Throws FileNotFoundException when the Word ProgID is not registered. The source is opened
    /// read-only and exported. The nested finally blocks make closing, quitting and releasing each
    /// run even if an earlier step throws. Release goes document, then collection, then
    /// application.
    /// </summary>
    private static void ConvertPdfWithWord(string source, string target, bool finalize)
    {
        var wordType = Type.GetTypeFromProgID("Word.Application");
        if (wordType is null)
            throw new FileNotFoundException("PDF üretimi için bilgisayarda Microsoft Word kurulu olmalıdır. Kaynak belgeniz korunuyor.");

        // Kept outside the try as plain objects so the cleanup can tell which COM objects were
        // actually created.
        object application = null;
        object documents = null;
        object document = null;
        try
        {
            application = Activator.CreateInstance(wordType);
            dynamic word = application;
            word.Visible = false;
            // These settings are applied to the instance before any document is opened, so they
            // are in effect for the Open call.
            word.DisplayAlerts = 0;
            word.AutomationSecurity = 3;
            word.Options.UpdateLinksAtOpen = false;
            documents = word.Documents;
            document = ((dynamic)documents).Open(FileName: Path.GetFullPath(source), ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
            ((dynamic)document).ExportAsFixedFormat(OutputFileName: Path.GetFullPath(target), ExportFormat: 17, OpenAfterExport: false);
        }
        finally
        {
            try
            {
                if (document != null) ((dynamic)document).Close(SaveChanges: 0);
            }
            finally
            {
                try
                {
                    if (application != null) ((dynamic)application).Quit(SaveChanges: 0);
                }
                finally
                {
                    if (document != null) Marshal.FinalReleaseComObject(document);
                    if (documents != null) Marshal.FinalReleaseComObject(documents);
                    if (application != null) Marshal.FinalReleaseComObject(application);
                }
            }
        }

        // Finalizing happens only after Word has quit and been released.
        if (finalize) PdfPipeline.FinalizeGenerated(target);

        // The output must begin with the five ASCII bytes "%PDF-"; a file shorter than five bytes
        // fails this check as well.
        using var stream = File.OpenRead(target);
        var header = new byte[5];
        if (stream.Read(header, 0, header.Length) != 5 || Encoding.ASCII.GetString(header) != "%PDF-")
            throw new InvalidDataException("Geçerli PDF çıktısı oluşmadı.");
    }

    /// <summary>
    /// The output name takes fileName's stem in exportDirectory, for example "dilekce.docx" gives
    /// exportDirectory\dilekce.pdf. It writes there directly, without Export's pending-file swap,
    /// and returns that path.
    /// </summary>
    public static string LegacyPdf(string path, string exportDirectory, string fileName)
    {
        var output = Path.Combine(exportDirectory, Path.GetFileNameWithoutExtension(fileName) + ".pdf");
        ConvertPdf(path, output);
        return output;
    }

    /// <summary>
    /// Returns true if either Word or Excel is registered. When neither is, it shows an ownerless
    /// notice before returning false.
    /// </summary>
    public static bool HasOffice()
    {
        var available = Type.GetTypeFromProgID("Word.Application") != null || Type.GetTypeFromProgID("Excel.Application") != null;
        if (!available)
            UiNotice.Show(null, "PDF önizleme için yerel Microsoft Word veya Excel gerekiyor. Word ve UDF belgeleri kaydedilmeye devam edebilir.", "PDF bileşeni", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return available;
    }

    /// <summary>
    /// Accepts only "pdf", in any case, and writes directory\fileName's stem plus ".pdf" into the
    /// same folder. Errors are recorded and shown using the innermost exception's message, and the
    /// method returns false instead of throwing.
    /// </summary>
    public static bool LegacyConvert(string ignored, string fileName, string directory, string format)
    {
        try
        {
            if (!string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Bu dönüşüm yalnızca PDF içindir.");
            ConvertPdf(Path.Combine(directory, fileName), Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + ".pdf"));
            return true;
        }
        catch (Exception ex)
        {
            RuntimeHost.RecordError(ex);
            UiNotice.Show(null, ex.GetBaseException().Message, "PDF oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
    }

    /// <summary>
    /// Has the same contract as LegacyConvert but drives Excel. The finally cleanup runs after the
    /// catch has already shown any error.
    /// </summary>
    public static bool LegacySpreadsheet(string ignored, string fileName, string directory, string format)
    {
        object application = null;
        object workbooks = null;
        object workbook = null;
        try
        {
            if (!string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Bu dönüşüm yalnızca PDF içindir.");
            var excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType is null)
                throw new FileNotFoundException("Hesap tablosundan PDF için Microsoft Excel gerekiyor.");

            application = Activator.CreateInstance(excelType);
            dynamic excel = application;
            excel.Visible = false;
            excel.DisplayAlerts = false;
            excel.AutomationSecurity = 3;
            workbooks = excel.Workbooks;
            // The workbook is opened read-only, so the source file is never saved back.
            workbook = ((dynamic)workbooks).Open(Path.Combine(directory, fileName), UpdateLinks: 0, ReadOnly: true);
            var output = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + ".pdf");
            ((dynamic)workbook).ExportAsFixedFormat(0, output);
            // Unlike the Word path, finalizing happens here while Excel is still open, before
            // cleanup.
            PdfPipeline.FinalizeGenerated(output);
            return true;
        }
        catch (Exception ex)
        {
            RuntimeHost.RecordError(ex);
            UiNotice.Show(null, ex.GetBaseException().Message, "PDF oluşturulamadı", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return false;
        }
        finally
        {
            try
            {
                if (workbook != null) ((dynamic)workbook).Close(false);
            }
            finally
            {
                try
                {
                    if (application != null) ((dynamic)application).Quit();
                }
                finally
                {
                    if (workbook != null) Marshal.FinalReleaseComObject(workbook);
                    if (workbooks != null) Marshal.FinalReleaseComObject(workbooks);
                    if (application != null) Marshal.FinalReleaseComObject(application);
                }
            }
        }
    }

    /// <summary>
    /// A new UdfWriter is created for every call, so no writer state carries over between exports.
    /// </summary>
    public static void WriteUdf(string source, string target)
    {
        new UdfWriter().Write(source, target);
    }
}
