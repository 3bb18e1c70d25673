/*
 * Provides the logging, cancellation, UI-state and SQLite schema helpers of a WinForms form that
 * maps supplier products to marketplace categories, attributes and variants. Messages enter
 * through AppendLog. Each one is trimmed and kept in a bounded per-product buffer while a
 * BeginProductLogScope context is active, then passed to an optional listener. It is then
 * rewritten into a user-facing line and added on the UI thread to a colored three-column log grid.
 * ResolveCurrentProductFailureReason reads the same buffer back to pick a failure reason by tag
 * priority. The run's cancellation source is shared under one lock by GetRunCancellationToken and
 * RequestImmediateStop. EnsureTargetDatabase builds the schema idempotently and prunes stale batch
 * records.
 */
using EPPlusCore = OfficeOpenXml;

using System;
using System.Collections.Concurrent;
using System.ClientModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FuzzySharp;
using ExcelRange = OfficeOpenXml.ExcelRange;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using System.Data.SQLite;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// The most unmatched products loaded from the database in one fetch.
        /// </summary>
        private const int ProductFetchBatchSize = 500;
        // 27B+THINKING kategori kararı (reasoning dahil) gerçek ölçümlerime göre ~490 sn sürüyor.
        // 900 sn hem bu ölçümü hem de birden çok kategori çağrısı zincirlenirse payını bırakıyor; daha
        // kısa bir tavan 27B'yi HEPSİ UNCERTAIN'e düşürüp sırayı 4B-THINKING'e kaçırıyor.
        private const int Variant27BJobMaximumRunningSeconds = 900;
        /// <summary>
        /// Set to true by RequestImmediateStop alongside cancelling the run token, so code that
        /// checks a flag instead of a token also sees the stop; nothing in this file resets it.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// The most technical lines kept per product context; when full, the oldest entry is
        /// dropped before each new one is added, so the buffer holds the latest 60 lines.
        /// </summary>
        private const int ProductTechnicalLineBufferLimit = 60;
        /// <summary>
        /// Buffered lines longer than this are cut to 400 characters with no ellipsis; the visible
        /// grid line and the listener still receive the full text.
        /// </summary>
        private const int ProductTechnicalLineMaxLength = 400;
        /// <summary>
        /// Match results grid, configured by PrepareMatchGrid; grdLog next to it receives the
        /// formatted log rows from LogGridSatirEkle.
        /// </summary>
        private DataGridView dataGridView1;
        private DataGridView grdLog;
        private Label label1;
        private TextBox textBox2;
        /// <summary>
        /// Holds the single fixed brand-source entry set by PrepareSettingsUi and stays disabled,
        /// so the user cannot choose another source.
        /// </summary>
        private ComboBox comboBox2;
        private ComboBox comboBox1;
        /// <summary>
        /// Enabled only while a run is active (see SetRunningState), while button4 and
        /// btnSeciliMagazalaraGonder are disabled for the same period.
        /// </summary>
        private Button button5;
        private Button btnSeciliMagazalaraGonder;
        private ComboBox comboBox4;
        private Label label6;
        private Button button4;
        private Button button1;
        /// <summary>
        /// Shows the product currently being processed; written through SetCurrentProductText so
        /// updates from worker threads are marshalled to the UI thread.
        /// </summary>
        private TextBox textBox1;

        /// <summary>
        /// Reads the source under the same lock that RequestImmediateStop uses. When no run source
        /// exists, it returns CancellationToken.None, a token that can never be cancelled, so
        /// callers outside a run need no null check.
        /// </summary>
        private CancellationToken GetRunCancellationToken()
        {
            lock (_runCancellationLock)
            {
                return _runCancellationSource == null ? CancellationToken.None : _runCancellationSource.Token;
            }
        }

        /// <summary>
        /// Sets the flag before taking the lock, so the stop request is recorded even when no
        /// cancellation source exists yet.
        /// </summary>
        private void RequestImmediateStop()
        {
            _stopRequested = true;
            lock (_runCancellationLock)
            {
                // Skips sources that are already cancelled. Any exception from Cancel is
                // swallowed, including ObjectDisposedException from a disposed source and
                // exceptions thrown by registered callbacks, so a stop click never throws back
                // into the UI.
                if (_runCancellationSource != null && !_runCancellationSource.IsCancellationRequested)
                {
                    try { _runCancellationSource.Cancel(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Hides the controls this screen does not use and pins the brand selector to one disabled
        /// entry, so brand always comes from the manual mapping table.
        /// </summary>
        private void PrepareSettingsUi()
        {
            comboBox1.Visible = false;
            label1.Visible = false;
            button1.Visible = false;

            comboBox2.Items.Clear();
            comboBox2.Items.Add("Marka: Manuel Eşleştirme Tablosundan");
            comboBox2.SelectedIndex = 0;
            comboBox2.Enabled = false;

            textBox2.Clear();
            textBox2.Visible = false;

            comboBox4.Visible = false;
            label6.Visible = false;
        }

        /// <summary>
        /// Makes the match grid display-only: columns come from the bound data, rows cannot be
        /// added, deleted or edited, and only one full row can be selected at a time.
        /// </summary>
        private void PrepareMatchGrid()
        {
            dataGridView1.AutoGenerateColumns = true;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.ReadOnly = true;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.MultiSelect = false;
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        }

        /// <summary>
        /// Opens a logging scope for one product and returns a disposable that puts back the
        /// context that was current before the call. A null product clears the context, so lines
        /// logged inside are not buffered.
        /// </summary>
        private IDisposable BeginProductLogScope(ProductRecord product)
        {
            ProductLogContext previous = _currentProductLogContext.Value;
            // A fresh context, with an empty buffer, is created only when the product id or the
            // code differs from the current one; codes compare case-insensitively and null counts
            // as empty. A nested scope for the same product therefore keeps appending to the outer
            // buffer instead of hiding earlier lines.
            if (product == null)
                _currentProductLogContext.Value = null;
            else if (previous == null
                    || previous.ProductId != product.UrunId
                    || !string.Equals(previous.ProductCode, product.UrunKodu ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase))
            {
                _currentProductLogContext.Value = new ProductLogContext
                {
                    ProductId = product.UrunId,
                    Supplier = product.KaynakAdi ?? string.Empty,
                    ProductCode = product.UrunKodu ?? string.Empty,
                    ProductName = product.UrunAdi ?? string.Empty
                };
            }

            // The callback captures the previous context from before any change, so disposing
            // restores it even when this call created nothing new or cleared the context.
            return new ProductLogScope(() => _currentProductLogContext.Value = previous);
        }

        /// <summary>
        /// Logs one line attributed to the given product; the scope is closed right after, so the
        /// caller's own context is back in place afterwards.
        /// </summary>
        private void AppendProductTechnicalLog(ProductRecord product, string message)
        {
            using (BeginProductLogScope(product))
                AppendLog(message);
        }

        /// <summary>
        /// Chooses a failure reason from the current product's buffered lines. Anchors are tried in
        /// list order, and for each one the buffer is scanned newest first. The first anchor that
        /// matches any line wins, even if a later line matches a lower-priority anchor. Example:
        /// the buffer holds "[ATLANDI] a" and then "[İSTİSNA] b"; the result is "[ATLANDI] a".
        /// </summary>
        private string ResolveCurrentProductFailureReason(string fallback)
        {
            ProductLogContext context = _currentProductLogContext.Value;
            // With no active context, the fallback is only normalized and is not cut to 1400
            // characters, unlike the no-match return at the end.
            if (context == null) return NormalizeDetailedLogText(fallback);

            string[] anchors = new[]
            {
                "[ATLANDI]", "[KATEGORİ GÜVENLİ SONUÇ YOK]", " için Trendyol kategori bulunamadı",
                "kategori özellikleri alınamadı", "[ÜRÜN HATA DETAYI]", "[ÜRÜN ÜCRETLENDİRME HATA]",
                "[AI HTTP BAŞARISIZ]", "[İSTİSNA]", "[ATLA]", "[MARKA BEKLİYOR]", "[MARKA RED BEKLİYOR]",
                "[MANUEL RED]", "[TEKNİK RED KALICI]", "[DÖNGÜ FRENİ]", "[MAĞAZA SORUNU]",
                "[MAĞAZADA AYNI BARKOD VAR]", "[ELLE DÜZELTİLMİŞ]", "[REVİZE HAZIR / MANUEL ENGEL]",
                "[VARYANT BEKLİYOR]", "[KÂR ORANI YOK]", "[VAZGEÇİLDİ]"
            };

            // This takes the same lock that BufferProductTechnicalLine uses, so the list cannot
            // change while it is being scanned.
            lock (context.DetailedLogSync)
            {
                foreach (string anchor in anchors)
                {
                    for (int i = context.DetailedLogEntries.Count - 1; i >= 0; i--)
                    {
                        string entry = context.DetailedLogEntries[i].Message ?? string.Empty;
                        if (entry.IndexOf(anchor, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // The matched line is flattened and capped at 1400 characters plus "...".
                        // Buffered lines are already at most 400 long, so the cap matters mainly
                        // for the fallback below.
                        return TruncateDetailedLogText(entry, 1400);
                    }
                }
            }

            return TruncateDetailedLogText(fallback, 1400);
        }

        private void AppendExceptionLog(string stage, Exception ex)
        {
        }

        /// <summary>
        /// Turns any line breaks into spaces, then collapses every run of two or more whitespace
        /// characters into one space and trims. Null becomes an empty string. Example: "a\r\n  b"
        /// becomes "a   b" and then "a b".
        /// </summary>
        private static string NormalizeDetailedLogText(string value)
        {
            string normalized = (value ?? string.Empty)
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ');
            return Regex.Replace(normalized, @"\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Normalizes first and measures the length afterwards. A maxLength of zero or less means
        /// no limit. A cut result is maxLength characters plus "...", so it can be three characters
        /// longer than maxLength.
        /// </summary>
        private static string TruncateDetailedLogText(string value, int maxLength)
        {
            string normalized = NormalizeDetailedLogText(value);
            return maxLength > 0 && normalized.Length > maxLength
                ? normalized.Substring(0, maxLength) + "..."
                : normalized;
        }

        /// <summary>
        /// Writes one summary line of the product's source fields. Each field is flattened and
        /// capped separately so a long description cannot crowd out the rest. A null image list is
        /// reported as zero images.
        /// </summary>
        private void AppendProductSourceSnapshot(ProductRecord product)
        {
            if (product == null) return;

            // The description passes through CleanAiText with a 900 limit and is capped at 900
            // again here, so the logged text stays within 900 characters plus "..." whatever that
            // method returns.
            AppendLog(
                "[ÜRÜN KAYNAK ÖZETİ] urun_id=" + product.UrunId +
                " | kaynak=" + TruncateDetailedLogText(product.KaynakAdi, 200) +
                " | kod=" + TruncateDetailedLogText(product.UrunKodu, 200) +
                " | ad=" + TruncateDetailedLogText(product.UrunAdi, 500) +
                " | kaynak_kategori=" + TruncateDetailedLogText(product.KategoriYolu, 500) +
                " | marka=" + TruncateDetailedLogText(product.Marka, 250) +
                " | renk=" + TruncateDetailedLogText(product.Renk, 200) +
                " | beden=" + TruncateDetailedLogText(product.Beden, 200) +
                " | görsel_sayısı=" + (product.Images == null ? 0 : product.Images.Count).ToString() +
                " | açıklama_özeti=" + TruncateDetailedLogText(CleanAiText(product.Aciklama, 900), 900));
        }

        /// <summary>
        /// Lines logged with no active product context are not buffered at all; they still reach
        /// the listener and the grid through AppendLog.
        /// </summary>
        private void BufferProductTechnicalLine(string technicalLine)
        {
            ProductLogContext context = _currentProductLogContext.Value;
            if (context == null) return;

            lock (context.DetailedLogSync)
            {
                // The count is checked before adding, so the list never exceeds
                // ProductTechnicalLineBufferLimit entries.
                if (context.DetailedLogEntries.Count >= ProductTechnicalLineBufferLimit)
                    context.DetailedLogEntries.RemoveAt(0);
                context.DetailedLogEntries.Add(new DetailedLogEntry
                {
                    Message = technicalLine.Length > ProductTechnicalLineMaxLength
                        ? technicalLine.Substring(0, ProductTechnicalLineMaxLength)
                        : technicalLine
                });
            }
        }

        /// <summary>
        /// The single entry point for log text. The technical line is buffered for the product and
        /// sent to the listener even when the form is disposed or has no window handle yet. Only
        /// the user-facing rewrite goes to the grid, and lines whose tag has no user-facing mapping
        /// are dropped from the grid.
        /// </summary>
        private void AppendLog(string message)
        {
            string technicalLine = (message ?? string.Empty).Trim();
            if (technicalLine.Length == 0) return;
            BufferProductTechnicalLine(technicalLine);
            // Copies the delegate into a local variable so it cannot become null between the check
            // and the call. Listener exceptions are swallowed so a faulty listener cannot stop
            // logging.
            Action<string> sink = TekUrunLogYayini;
            if (sink != null)
            {
                try { sink(technicalLine); } catch { }
            }

            // The grid path needs a live window handle, because BeginInvoke cannot be used before
            // the handle exists or after the form is disposed.
            if (this.IsDisposed) return;
            if (!this.IsHandleCreated) return;
            string line = BuildUserFriendlyLogLine(technicalLine);
            if (line.Length == 0) return;

            Action addLine = () =>
            {
                lock (_logLock)
                {
                    var now = DateTime.Now;
                    // Drops a line identical to the last shown line within 3 seconds of it. The
                    // timestamp moves only when a line is shown. Example: shown at 10:00:01,
                    // repeated at 10:00:03 and dropped, repeated at 10:00:05 and shown, because 4
                    // seconds have passed since the last shown copy.
                    if (string.Equals(_lastVisibleLogLine, line, StringComparison.Ordinal)
                        && now - _lastVisibleLogAt < TimeSpan.FromSeconds(3))
                        return;

                    _lastVisibleLogLine = line;
                    _lastVisibleLogAt = now;
                    LogGridSatirEkle(now, line);
                }
            };

            // Worker threads queue the row with BeginInvoke and return without waiting, so logging
            // never blocks on the UI thread.
            if (grdLog.InvokeRequired)
                grdLog.BeginInvoke(addLine);
            else
                addLine();
        }

        // Log ekranı artık düz metin değil: aynı panelde renkli, sütunlu bir tablo.
        // Sütunlar elde biçimlendirilmiş padLeft/padRight dizeleriydi; font ölçümü cihaza göre
        // değiştiği için loglar hiçbir zaman düzgün hizalanmıyordu — artık gerçek tablo kolonları var.
        private void LogGridSatirEkle(DateTime zaman, string satir)
        {
            // The columns are built lazily on the first row, so the grid needs no designer setup;
            // the message column fills the remaining width.
            if (grdLog.Columns.Count == 0)
            {
                grdLog.AutoGenerateColumns = false;
                grdLog.AllowUserToAddRows = false;
                grdLog.AllowUserToDeleteRows = false;
                grdLog.ReadOnly = true;
                grdLog.RowHeadersVisible = false;
                grdLog.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grdLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "cZaman", HeaderText = "Zaman", Width = 62 });
                grdLog.Columns.Add(new DataGridViewTextBoxColumn { Name = "cDurum", HeaderText = "Durum", Width = 105 });
                var cMesaj = new DataGridViewTextBoxColumn { Name = "cMesaj", HeaderText = "Mesaj" };
                cMesaj.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                grdLog.Columns.Add(cMesaj);
            }

            // "[185] [WARN] …" → durum "185 WARN", mesaj gövdesi ayrı sütunda
            string durum = "";
            string govde = satir;
            // Peels off every leading bracketed tag into the status column. Example: "[185] [WARN]
            // text" gives status "185 WARN" and message "text". A "[" with no closing "]" stops
            // the loop and leaves the text as it is.
            while (govde.StartsWith("[", StringComparison.Ordinal))
            {
                int kapanis = govde.IndexOf(']');
                if (kapanis <= 0) break;
                durum = durum + (durum.Length > 0 ? " " : "") + govde.Substring(1, kapanis - 1);
                govde = govde.Substring(kapanis + 1).TrimStart();
            }

            // The grid keeps at most 500 rows, removing the oldest first.
            if (grdLog.Rows.Count >= 500)
                grdLog.Rows.RemoveAt(0);

            // The time is shown as a 24-hour HH:mm:ss value and the returned row index is used for
            // coloring. The 500-row cap above removes the oldest row before this add, so the grid
            // stays at 500 rows.
            int row = grdLog.Rows.Add(zaman.ToString("HH:mm:ss"), durum, govde);
            Color renk = Color.Empty;
            // Coloring checks lowercase status and message text together. The error words are
            // tested first, so a line containing both "hata" and "tamamlandı" turns red, not
            // green. Lines that match neither test keep the default color.
            string tam = (durum + " " + govde).ToLowerInvariant();
            if (tam.Contains("hata") || tam.Contains("[err") || durum.Contains("ERR")
                || tam.Contains("başarısız") || tam.Contains("reddet"))
                renk = Color.Firebrick;
            else if (govde.Contains("✔") || tam.Contains("tamamlandı") || tam.Contains("başarı"))
                renk = Color.SeaGreen;
            if (renk != Color.Empty)
                grdLog.Rows[row].DefaultCellStyle.ForeColor = renk;

            // Scrolls so the newest row stays in view after every add.
            if (grdLog.Rows.Count > 0)
                grdLog.FirstDisplayedScrollingRowIndex = grdLog.Rows.Count - 1;
        }

        //Kuralıki; Log metninde her yerde [tag] formatında birer kavram-baglam yazıyorum burada if ile ayıklıyorum ayır ve o halleri dönderiyorum
        private static string BuildUserFriendlyLogLine(string message)
        {
            // Maps a technical line to what the user sees. Untagged text passes through unchanged.
            // Tags containing HATA or UYARI lose only the tag. Listed tags get a Turkish prefix or
            // just cleaned details. Any other tag returns an empty string, which AppendLog treats
            // as not for display. Example: "[ATLANDI] X" becomes "Eşleştirilemedi: X".
            string clean = (message ?? string.Empty).Trim();
            var tag = Regex.Match(clean, @"^\[([^\]]+)\]\s*");
            if (!tag.Success) return clean.Length > 0 ? clean : string.Empty;

            // This check uses Contains, so any tag with HATA or UYARI anywhere in its text takes
            // this branch before the switch. The rest of the line is returned without
            // CleanUserLogDetails, or the whole line is returned if nothing follows the tag.
            string tech = tag.Groups[1].Value.ToUpperInvariant();
            if (tech.Contains("HATA") || tech.Contains("UYARI"))
            {
                string rest = clean.Substring(tag.Length).Trim();
                return rest.Length > 0 ? rest : clean;
            }

            string durum = tag.Groups[1].Value.Trim().ToUpperInvariant();
            clean = clean.Substring(tag.Length).Trim();
            string ayrinti = CleanUserLogDetails(clean);
            switch (durum)
            {
                case "BAŞLAT":
                    return "Eşleştirme başladı: " + ayrinti;
                case "SEÇİLİ MAĞAZALAR":
                    return "Seçili mağazalar için işlem başlatıldı: " + ayrinti;
                case "ÇALIŞMA ÖZETİ":
                    return ayrinti;
                case "ÜRÜN DB":
                    return "İşlenecek ürünler hazır: " + ayrinti;
                case "ÜRÜN İŞLENİYOR":
                    return "İşleniyor: " + ayrinti;
                case "ÜRÜN SONUÇ":
                    return ayrinti;
                case "ATLANDI":
                    return "Eşleştirilemedi: " + ayrinti;
                case "KATEGORİ GÜVENLİ SONUÇ YOK":
                    return "Kategori güvenle bulunamadı: " + ayrinti;
                case "HAZIRLIK":
                    return ayrinti;
                case "ÜRÜN HATA DETAYI":
                case "KÂR ORANI YOK":
                case "RATE LIMIT":
                case "MANUEL RED":
                case "HTTP RED":
                case "ÜCRETLENDİRME RETRY":
                case "ÖZELLİK DEĞER RETRY":
                case "10'LU GÖNDERİM HATA":
                case "KATEGORİ ÖZELLİK RETRY":
                case "MAĞAZA HATA":
                case "MARKA RED":
                case "RED":
                    return ayrinti;
                case "10'LU GÖNDERİM":
                    return "Trendyol'a gönderiliyor: " + ayrinti;
                case "SİLİNDİ":
                    return "Trendyol'dan silindi: " + ayrinti;
                case "YENİDEN CREATE":
                    return "Yeniden gönderiliyor: " + ayrinti;
                default:
                    return string.Empty;
            }
        }

        //Geliştirici diline özel çöplük temizleme kısmı
        private static string CleanUserLogDetails(string text)
        {
            // Removes developer-only tokens from the detail text before it is shown. A trailing
            // "[digits]" is dropped first, then TY_ codes, model-size markers such as 27B
            // THINKING, and V-number tokens. Model-name tokens become "otomatik sistem".
            string cleaned = (text ?? string.Empty).Trim();
            cleaned = Regex.Replace(cleaned, @"\s*\[\d+\]\s*$", string.Empty);
            cleaned = Regex.Replace(cleaned, @"\bTY_[A-Z0-9_]+\b", string.Empty);
            cleaned = Regex.Replace(cleaned, @"\bqwen[\w.:-]*\b", "otomatik sistem", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\b(?:4B|9B|27B)(?:\s+THINKING)?\b", string.Empty, RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\bV\d+\b", string.Empty);
            // These replacements are plain, case-sensitive substring swaps, so they also hit the
            // words inside longer words. They run after the regex steps, and the longer phrase
            // "10'lu doğrudan Trendyol gönderimi" is only matched if earlier swaps have not
            // changed it.
            cleaned = cleaned
                .Replace("productMainId", "ana ürün kodu")
                .Replace("batchRequestId", "işlem numarası")
                .Replace("slicer/varianter", "varyant özelliği")
                .Replace("CREATE", "gönderim")
                .Replace("DELETE", "silme")
                .Replace("HTTP", "bağlantı")
                .Replace("10'lu doğrudan Trendyol gönderimi", "ürün gönderimi")
                .Replace(" / ", " - ");
            // Removing tokens can leave double spaces or dangling separators, so whitespace runs
            // are collapsed and leading or trailing spaces, dashes and slashes are trimmed.
            cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim(new[] { ' ', '-', '/' });
            return cleaned;
        }

        /// <summary>
        /// Builds one line from the exception and at most two inner exceptions, outermost first,
        /// each written as type name and message and joined with " -&gt; ". Example:
        /// "HttpRequestException: X -&gt; SocketException: Y". A null exception gives a fixed text,
        /// and the result is capped at 700 characters.
        /// </summary>
        private static string BuildDiagnosticExceptionText(Exception ex)
        {
            if (ex == null) return "Bilinmeyen hata";

            var parts = new StringBuilder();
            Exception current = ex;
            for (int depth = 0; current != null && depth < 3; depth++, current = current.InnerException)
            {
                string message = (current.Message ?? string.Empty).Trim();
                if (depth > 0) parts.Append(" -> ");
                parts.Append(current.GetType().Name);
                if (message.Length > 0) parts.Append(": ").Append(message);
            }

            string text = parts.ToString();
            return text.Length <= 700 ? text : text.Substring(0, 700).Trim();
        }

        /// <summary>
        /// Only a disposed form is skipped. Calls from worker threads are queued with BeginInvoke
        /// and applied later, and null is shown as an empty box.
        /// </summary>
        private void SetCurrentProductText(string text)
        {
            if (this.IsDisposed) return;

            Action update = () => textBox1.Text = text ?? string.Empty;
            if (textBox1.InvokeRequired)
                textBox1.BeginInvoke(update);
            else
                update();
        }

        /// <summary>
        /// While running, both start buttons are disabled and the stop button is enabled; the
        /// reverse applies when the run ends.
        /// </summary>
        private void SetRunningState(bool running)
        {
            Action update = () =>
            {
                button4.Enabled = !running;
                btnSeciliMagazalaraGonder.Enabled = !running;
                button5.Enabled = running;
            };

            if (this.InvokeRequired)
                this.BeginInvoke(update);
            else
                update();

            // Called directly on the caller's thread after the button update is queued or applied,
            // so it does not wait for that update.
            RenderAiQueueStatusLabel();
        }

        /// <summary>
        /// Creates the database file if it is missing and brings the schema up to date. Every
        /// statement uses IF NOT EXISTS, so calling it again on an existing database leaves
        /// existing tables and data alone. The UNIQUE keys prevent duplicate matches per supplier,
        /// code and version, duplicate rejections, and duplicate variant barcodes per match.
        /// </summary>
        private void EnsureTargetDatabase()
        {
            if (!File.Exists(_targetDbPath))
                SQLiteConnection.CreateFile(_targetDbPath);

            // OpenTargetConnection hands back a connection that is opened on the next line; all
            // schema work below shares it and it is closed when the using block ends.
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS trendyol_urun_eslestirme
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    versiyon INTEGER NOT NULL,
    urun_adi TEXT,
    sizin_kategoriniz TEXT,
    trendyol_kategori_id INTEGER NOT NULL,
    trendyol_kategori_yolu TEXT,
    aktif INTEGER NOT NULL DEFAULT 0,
    tedavi_magaza_id TEXT,
    tedavi_nedeni TEXT,
    durum TEXT NOT NULL DEFAULT 'HAZIR',
    origin_code TEXT,
    origin_verified INTEGER NOT NULL DEFAULT 0,
    tedavi_baslik TEXT,
    tedavi_aciklama TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
    UNIQUE(tedarikci, urun_kodu, versiyon)
);

CREATE INDEX IF NOT EXISTS idx_ty_urun_eslestirme_lookup
ON trendyol_urun_eslestirme(tedarikci, urun_kodu, aktif, versiyon);

CREATE TABLE IF NOT EXISTS trendyol_urun_eslestirme_detay
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    eslestirme_id INTEGER NOT NULL,
    attribute_id INTEGER NOT NULL,
    attribute_name TEXT,
    required INTEGER NOT NULL DEFAULT 0,
    allow_custom INTEGER NOT NULL DEFAULT 0,
    slicer INTEGER NOT NULL DEFAULT 0,
    varianter INTEGER NOT NULL DEFAULT 0,
    attribute_value_id INTEGER,
    attribute_value_name TEXT,
    custom_value TEXT,
    FOREIGN KEY(eslestirme_id) REFERENCES trendyol_urun_eslestirme(id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS idx_ty_urun_eslestirme_detay
ON trendyol_urun_eslestirme_detay(eslestirme_id);

CREATE TABLE IF NOT EXISTS trendyol_urun_varyant_eslestirme
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    eslestirme_id INTEGER NOT NULL,
    varyant_barkod TEXT NOT NULL,
    sizin_varyant_1 TEXT,
    sizin_varyant_2 TEXT,
    attribute_1_id INTEGER,
    attribute_1_name TEXT,
    value_1_id INTEGER,
    value_1_name TEXT,
    custom_1_value TEXT,
    attribute_2_id INTEGER,
    attribute_2_name TEXT,
    value_2_id INTEGER,
    value_2_name TEXT,
    custom_2_value TEXT,
    FOREIGN KEY(eslestirme_id) REFERENCES trendyol_urun_eslestirme(id) ON DELETE CASCADE,
    UNIQUE(eslestirme_id, varyant_barkod)
);

CREATE TABLE IF NOT EXISTS trendyol_magaza_red_gecmisi
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza_id TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    versiyon INTEGER NOT NULL,
    trendyol_kategori_id INTEGER,
    brand_id INTEGER,
    barkod TEXT,
    reject_info TEXT,
    reject_type TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    UNIQUE(magaza_id, tedarikci, urun_kodu, versiyon, barkod, reject_type)
);

CREATE TABLE IF NOT EXISTS trendyol_magaza_urunleri
(
    magaza_id TEXT NOT NULL,
    barkod TEXT NOT NULL,
    stock_code TEXT,
    product_main_id TEXT,
    content_id TEXT,
    status TEXT,
    on_sale INTEGER NOT NULL DEFAULT 0,
    brand_id INTEGER,
    category_id INTEGER,
    reject_info TEXT,
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(magaza_id, barkod)
);

CREATE INDEX IF NOT EXISTS idx_ty_magaza_urun_stock
ON trendyol_magaza_urunleri(magaza_id, stock_code);

CREATE TABLE IF NOT EXISTS trendyol_batch_requests
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza_id TEXT NOT NULL,
    magaza_adi TEXT,
    tedarikci TEXT NOT NULL,
    batch_request_id TEXT NOT NULL,
    operation TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'IN_PROGRESS',
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
    UNIQUE(magaza_id, batch_request_id)
);

CREATE TABLE IF NOT EXISTS trendyol_batch_items
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    batch_id INTEGER NOT NULL,
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    eslestirme_id INTEGER NOT NULL,
    versiyon INTEGER NOT NULL,
    barkod TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'IN_PROGRESS',
    failure_reasons TEXT,
    FOREIGN KEY(batch_id) REFERENCES trendyol_batch_requests(id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS trendyol_magaza_gonderim_gecmisi
(
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    magaza_id TEXT NOT NULL,
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    barkod TEXT NOT NULL,
    eslestirme_id INTEGER NOT NULL,
    versiyon INTEGER NOT NULL,
    operation TEXT NOT NULL,
    batch_request_id TEXT,
    status TEXT,
    failure_reasons TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime'))
);

CREATE INDEX IF NOT EXISTS idx_ty_gonderim_lookup
ON trendyol_magaza_gonderim_gecmisi(magaza_id, tedarikci, urun_kodu, barkod, id DESC);

CREATE TABLE IF NOT EXISTS trendyol_yasakli_kelimeler
(
    kelime TEXT PRIMARY KEY COLLATE NOCASE,
    kaynak_detay TEXT,
    eklenme_tarihi TEXT DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS trendyol_category_attribute_cache
(
    category_id INTEGER PRIMARY KEY,
    raw_json TEXT NOT NULL,
    updated_utc TEXT NOT NULL
);
/* Kategori listesi burada TUTULMAZ: opencartdb.sqlite → kategori_listesi tablosu
   zaten tüm pazaryerleri için bu veriyi tutuyor ve kategori_cek_kontrol son çekim
   tarihini yazıyor. İkinci bir kopya çıkarmak iki listeyi ayrı ayrı eskitirdi. */

CREATE TABLE IF NOT EXISTS trendyol_qwen_category_vectors
(
    category_id INTEGER NOT NULL,
    full_path TEXT NOT NULL,
    embedding_model TEXT NOT NULL,
    source_hash TEXT NOT NULL,
    vector_json TEXT NOT NULL,
    vector_dim INTEGER NOT NULL,
    updated_utc TEXT NOT NULL,
    PRIMARY KEY(category_id, embedding_model)
);

CREATE INDEX IF NOT EXISTS idx_ty_qwen_category_vectors_model
ON trendyol_qwen_category_vectors(embedding_model, category_id);

-- Kategori karar hafizasi: ayni tedarikcinin ayni kaynak kategorisindeki urunleri
-- daha once hangi Trendyol kategorilerine yerlesmisti. Bir kaynak kategori birden fazla
-- Trendyol kategorisine mesru sekilde dagilabilecegi icin kayitlar kategori bazinda
-- tutulur ve onay_sayisi ile agirliklandirilir.
-- Bu hafiza karar VERMEZ; yalniz aday havuzuna guclu bir oneri olarak girer. Boylece
-- ayni tip urunlerin farkli kategorilere dagilmasi engellenir ama yanlis bir karar
-- sessizce butun katalogda yayilamaz.
CREATE TABLE IF NOT EXISTS trendyol_kategori_karar_hafizasi
(
    tedarikci TEXT NOT NULL,
    kaynak_kategori_norm TEXT NOT NULL,
    trendyol_kategori_id INTEGER NOT NULL,
    trendyol_kategori_yolu TEXT,
    onay_sayisi INTEGER NOT NULL DEFAULT 1,
    son_guven INTEGER NOT NULL DEFAULT 0,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, kaynak_kategori_norm, trendyol_kategori_id)
);

CREATE INDEX IF NOT EXISTS idx_ty_kategori_karar_hafizasi_lookup
ON trendyol_kategori_karar_hafizasi(tedarikci, kaynak_kategori_norm, onay_sayisi DESC);

-- Varyant deger hafizasi: bir kez cozulmus kaynak deger -> Trendyol degeri eslesmesi.
-- Kalici olmasinin iki nedeni var: (1) ayni degeri her urunde yeniden modele sormak
-- israftir, (2) daha onemlisi ayni degerin farkli urunlerde farkli cozulmesi tutarsizlik
-- uretir. Bellekteki onbellek uygulama kapaninca kayboldugu icin tabloya yazilir.
CREATE TABLE IF NOT EXISTS trendyol_varyant_deger_hafizasi
(
    kategori_id INTEGER NOT NULL,
    attribute_id INTEGER NOT NULL,
    kaynak_deger_norm TEXT NOT NULL,
    value_id INTEGER,
    value_name TEXT,
    custom_value TEXT,
    guven INTEGER NOT NULL DEFAULT 0,
    onay_sayisi INTEGER NOT NULL DEFAULT 1,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(kategori_id, attribute_id, kaynak_deger_norm)
);

CREATE TABLE IF NOT EXISTS trendyol_urun_eslestirme_ayar
(
    id INTEGER PRIMARY KEY CHECK(id = 1),
    gorsel_sayisi INTEGER NOT NULL DEFAULT 1,
    paralel_urun_sayisi INTEGER NOT NULL DEFAULT 1,
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime'))
);

CREATE TABLE IF NOT EXISTS trendyol_urun_marka_secimi
(
    tedarikci TEXT NOT NULL,
    urun_kodu TEXT NOT NULL,
    brand_id INTEGER NOT NULL,
    brand_adi TEXT,
    kayit_tarihi TEXT DEFAULT (datetime('now','localtime')),
    PRIMARY KEY(tedarikci, urun_kodu)
);

-- Zorunlu alan is kurallari.
--
-- NEDEN TABLO, NEDEN KOD DEGIL: buradaki bilgiler is/mevzuat bilgisidir, yazilim
-- mantigi degil. 'Turkiye de asgari garanti 2 yildir' cumlesi yasa degisince veya
-- kategoriye gore degisir; kodun icine gomulurse kullanici goremez ve degistirmek
-- icin yeniden derleme gerekir.
--
-- AYNI SATIR IKI YERDE KULLANILIR:
--   1) kural_metni yapay zekanin prompt'una eklenir -> AI kurali BILEREK karar verir
--   2) AI yine de cozemezse varsayilan_deger deterministik olarak yazilir
-- Boylece kod ile AI ayni kurali uygular; kodun AI'yi arkadan ezmesi son bulur.
-- (Renk = Beyaz hatasi tam olarak kodun AI'yi habersiz ezmesinden cikmisti.)
--
-- alan_deseni: attribute adinda ARANAN metin (kucuk harfe/Turkce sadelestirmeye gore).
--              Ornek: 'garanti suresi' deseni hem Garanti Suresi hem Garanti Suresi (Ay)
--              alanlarini yakalar.
CREATE TABLE IF NOT EXISTS trendyol_zorunlu_alan_kurallari
(
    alan_deseni TEXT PRIMARY KEY,
    kural_metni TEXT NOT NULL,
    varsayilan_deger TEXT,
    aciklama TEXT,
    aktif INTEGER NOT NULL DEFAULT 1,
    guncelleme_tarihi TEXT DEFAULT (datetime('now','localtime'))
);", conn))
                {
                    // The whole multi-statement script runs in one call, so a failure partway
                    // through leaves the earlier tables created.
                    cmd.ExecuteNonQuery();
                }

                // Prunes batch tracking. A request is deleted when its status is not IN_PROGRESS
                // or when its last update, or its creation time if it was never updated, is more
                // than 6 hours old. Example: IN_PROGRESS, last updated 7 hours ago, deleted; 2
                // hours ago, kept. Errors here are swallowed so pruning never blocks startup.
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("CREATE INDEX IF NOT EXISTS idx_ty_batch_items_batch ON trendyol_batch_items(batch_id);", conn))
                        cmd.ExecuteNonQuery();
                    using (SQLiteCommand cmd = new SQLiteCommand(@"
DELETE FROM trendyol_batch_requests
WHERE IFNULL(status,'') <> 'IN_PROGRESS'
   OR datetime(IFNULL(guncelleme_tarihi, kayit_tarihi)) < datetime('now','localtime','-6 hours');", conn))
                        cmd.ExecuteNonQuery();
                    // Items are removed by an explicit query against the surviving requests.
                    // SQLite applies the ON DELETE CASCADE above only when foreign key enforcement
                    // is on for the connection.
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM trendyol_batch_items WHERE batch_id NOT IN (SELECT id FROM trendyol_batch_requests);", conn))
                        cmd.ExecuteNonQuery();
                }
                catch { }

                // The CREATE script does not declare vector_blob or ai_saglayici, so they are
                // requested here. brand_id and origin_verified are declared there as well, so
                // these two calls only matter for tables that lack those columns.
                EnsureTargetColumn(conn, "trendyol_qwen_category_vectors", "vector_blob", "BLOB");
                EnsureTargetColumn(conn, "trendyol_urun_eslestirme_ayar", "ai_saglayici", "TEXT NOT NULL DEFAULT 'normerex'");
                EnsureTargetColumn(conn, "trendyol_magaza_red_gecmisi", "brand_id", "INTEGER");
                EnsureTargetColumn(conn, "trendyol_urun_eslestirme", "origin_verified", "INTEGER NOT NULL DEFAULT 0");
                // Runs after every table and column above is in place. The vector migration comes
                // last, after vector_blob has been requested on the vectors table.
                SeedRequiredAttributeRules(conn);
                MigrateCategoryVectorsToBinary(conn);
            }
        }
    }
}
