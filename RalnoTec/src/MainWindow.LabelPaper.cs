/*
 * Reads the label page's paper settings into a dictionary and validates them before returning it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec;

internal sealed partial class MainWindow
{
    async Task<Dictionary<string, object?>> LabelPaperStateAsync(WebView2 web, bool validateText = false)
    {
        JavaScriptSerializer reader = new();
        string raw = await web.CoreWebView2.ExecuteScriptAsync(LabelPaper.ReadDocumentScript);
        // ExecuteScriptAsync returns the result JSON-encoded. The outer Deserialize yields the
        // JSON text the script produced, and the inner one parses that text into the dictionary.
        Dictionary<string, object?>? result = reader.Deserialize<Dictionary<string, object?>>(reader.Deserialize<string>(raw));
        if (result is null || !result.TryGetValue("document", out object? document) || Convert.ToString(document) != "true")
            throw new InvalidOperationException("Pengaturan label belum tersedia. Tutup pratinjau lalu buka kembali dari Label QR.");
        // Text overflow is checked only on request. The print date, when present, is always
        // checked against the current UTC time.
        if (validateText && result.TryGetValue("textOverflow", out object? overflow)) LabelPaper.ValidateText(Convert.ToBoolean(overflow));
        if (result.TryGetValue("printDate", out object? printDate)) LabelPaper.ValidatePrintDate(Convert.ToString(printDate), DateTime.UtcNow);
        return result;
    }

}
