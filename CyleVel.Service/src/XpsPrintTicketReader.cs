/*
 * Reads the requested copy count from an in-memory XPS package. It opens the bytes as a ZIP
 * archive and reads each entry of acceptable size as text. For each entry mentioning
 * JobCopiesAllDocuments it tries a structured XML parse and then a regex fallback, and the first
 * success wins. Every failure reports false with copies left at 1.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CyleVel.Service;

/// <summary>
/// Lector del número de copias solicitado dentro del XPS generado por
/// el diálogo de impresión.
/// </summary>
internal static class XpsPrintTicketReader
{
    private const string CopiesKeyword = "JobCopiesAllDocuments";
    /// <summary>
    /// Entries that are empty or over 8 MiB are skipped, so one oversized part is never read fully
    /// into memory.
    /// </summary>
    private const long MaximumEntrySizeBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Lazy .*? with Singleline takes the first Value element after the keyword, across lines and
    /// with any namespace prefix; e.g. 'JobCopiesAllDocuments"&gt; &lt;psf:Value
    /// xsi:type="xsd:integer"&gt;3&lt;/psf:Value&gt;' captures 3.
    /// </summary>
    private static readonly Regex CopiesRegex = new(
        "JobCopiesAllDocuments.*?<(?:(?:\\w+):)?Value\\b[^>]*>\\s*(\\d+)\\s*</(?:(?:\\w+):)?Value\\s*>",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    public static bool TryGetJobCopies(byte[]? xpsPackageData, out int copies, out string sourceEntry)
    {
        // Out parameters must be set on every return, and 1 is what the caller sees on failure.
        copies = 1;
        sourceEntry = string.Empty;

        // Fewer than four bytes can't hold a ZIP header, so short input fails without opening an
        // archive.
        if (xpsPackageData == null || xpsPackageData.Length < 4)
        {
            return false;
        }

        try
        {
            using var stream = new MemoryStream(xpsPackageData, writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

            foreach (var entry in archive.Entries)
            {
                if (entry.Length <= 0 || entry.Length > MaximumEntrySizeBytes)
                {
                    continue;
                }

                string? entryText = ReadEntryAsText(entry);

                if (string.IsNullOrWhiteSpace(entryText))
                {
                    continue;
                }

                if (!entryText.Contains(CopiesKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The XML parse goes first because it checks the parameter's name attribute; the
                // regex only needs the keyword somewhere before a Value.
                if (TryExtractCopiesFromXml(entryText, out int xmlCopies))
                {
                    copies = xmlCopies;
                    sourceEntry = entry.FullName;
                    return true;
                }

                if (TryExtractCopiesFromText(entryText, out int textCopies))
                {
                    copies = textCopies;
                    sourceEntry = entry.FullName;
                    return true;
                }
            }

            return false;
        }
        catch (InvalidDataException)
        {
            // Bytes that are not a valid ZIP land here; any other exception falls to the next
            // catch with the same result.
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Intenta interpretar la entrada como XML del PrintTicket y localizar el ParameterInit
    /// cuyo nombre termina en "JobCopiesAllDocuments". Devuelve true solo cuando consigue
    /// una cantidad válida (entero positivo).
    /// </summary>
    private static bool TryExtractCopiesFromXml(string xmlText, out int copies)
    {
        copies = 1;

        try
        {
            // Malformed XML throws and is caught below, letting the caller fall back to the regex.
            var document = XDocument.Parse(xmlText, LoadOptions.PreserveWhitespace);

            var parameterInits = document
                .Descendants()
                .Where(element => element.Name.LocalName.Equals("ParameterInit", StringComparison.OrdinalIgnoreCase));

            foreach (var parameterInit in parameterInits)
            {
                var nameAttribute = parameterInit
                    .Attributes()
                    .FirstOrDefault(attribute => attribute.Name.LocalName.Equals("name", StringComparison.OrdinalIgnoreCase));

                if (nameAttribute == null ||
                    !nameAttribute.Value.EndsWith(CopiesKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first Value under a matching ParameterInit is used; if it is missing,
                // non-numeric or not positive, the next ParameterInit is tried.
                var valueElement = parameterInit
                    .Descendants()
                    .FirstOrDefault(element => element.Name.LocalName.Equals("Value", StringComparison.OrdinalIgnoreCase));

                if (valueElement != null &&
                    int.TryParse(valueElement.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) &&
                    parsed > 0)
                {
                    copies = parsed;
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fallback por regex: busca un Value/&gt;NUMERO&lt;/Value posterior a JobCopiesAllDocuments.
    /// </summary>
    private static bool TryExtractCopiesFromText(string text, out int copies)
    {
        copies = 1;

        var match = CopiesRegex.Match(text);

        if (!match.Success || match.Groups.Count < 2)
        {
            return false;
        }

        // TryParse rejects digit runs too large for int, e.g. 99999999999, which the regex still
        // accepts.
        if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            return false;
        }

        if (parsed <= 0)
        {
            return false;
        }

        copies = parsed;
        return true;
    }

    private static string? ReadEntryAsText(ZipArchiveEntry entry)
    {
        try
        {
            using var entryStream = entry.Open();
            // Byte order mark detection lets UTF-16 parts be read correctly; without a mark, UTF-8
            // is assumed.
            using var reader = new StreamReader(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: false);

            return reader.ReadToEnd();
        }
        catch
        {
            // A read failure yields null, which the caller skips like an empty entry.
            return null;
        }
    }
}
