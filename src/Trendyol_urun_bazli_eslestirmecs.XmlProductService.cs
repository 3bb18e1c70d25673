/*
 * Prepares product data for Trendyol listing. It rewrites product codes and barcodes, and looks up
 * price markups from a SQLite rule table. It loads a per-store blacklist and keeps forbidden words
 * in a table with an in-memory cache. It strips those words and contact or policy text from
 * product text, and runs AI category matching one product at a time behind a shared gate. The
 * forbidden-word list in _trendyolForbiddenWordCache is guarded by _trendyolForbiddenWordLock: a
 * refresh replaces it, an add inserts and re-sorts it, and readers take a copy.
 */
namespace Opencart_Pazaryeri_Entegrasyonu
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Newtonsoft.Json;
    using FuzzySharp;
    using MySql.Data.MySqlClient;
    using OpenAI.Chat;
    using Opencart_Pazaryeri_Entegrasyonu.Properties;
    using Services = Opencart_Pazaryeri_Entegrasyonu.Services;

    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// A null setting returns the source unchanged, with null becoming "". If
        /// RastgeleBarkodTipi is set, a stored replacement from GetReplacementCodeAsync is used
        /// first, then EksikseUret with the variant flag false, and if both are blank the source.
        /// Otherwise the code is wrapped with OnKod and ArkaKod, e.g. "AB" + "123" + "X" gives
        /// "AB123X".
        /// </summary>
        private async Task<string> TransformProductMainIdAsync(SQLiteConnection conn, string storeDisplay, string supplier, string sourceCode, KodDegistirAyar setting) { if (setting == null) return sourceCode ?? string.Empty; if (!string.IsNullOrWhiteSpace(setting.RastgeleBarkodTipi)) { var code = await GetReplacementCodeAsync(conn, storeDisplay, supplier, sourceCode); if (string.IsNullOrWhiteSpace(code)) code = Opencart_Pazaryeri_Entegrasyonu.Services.RastgeleBarkodServisi.EksikseUret(PlatformName, storeDisplay, supplier, sourceCode, false); return string.IsNullOrWhiteSpace(code) ? (sourceCode ?? string.Empty) : code; } return (setting.OnKod ?? string.Empty) + (sourceCode ?? string.Empty) + (setting.ArkaKod ?? string.Empty); }
        /// <summary>
        /// Same flow as the main-code transform, but it only acts when VaryantBarkodDegistir,
        /// trimmed, equals "Evet" in any case. It passes true as the variant flag to EksikseUret.
        /// </summary>
        private async Task<string> TransformVariantBarcodeAsync(SQLiteConnection conn, string storeDisplay, string supplier, string sourceCode, KodDegistirAyar setting) { if (setting == null || !string.Equals((setting.VaryantBarkodDegistir ?? string.Empty).Trim(), "Evet", StringComparison.OrdinalIgnoreCase)) return sourceCode ?? string.Empty; if (!string.IsNullOrWhiteSpace(setting.RastgeleBarkodTipi)) { var code = await GetReplacementCodeAsync(conn, storeDisplay, supplier, sourceCode); if (string.IsNullOrWhiteSpace(code)) code = Opencart_Pazaryeri_Entegrasyonu.Services.RastgeleBarkodServisi.EksikseUret(PlatformName, storeDisplay, supplier, sourceCode, true); return string.IsNullOrWhiteSpace(code) ? (sourceCode ?? string.Empty) : code; } return (setting.OnKod ?? string.Empty) + (sourceCode ?? string.Empty) + (setting.ArkaKod ?? string.Empty); }
        /// <summary>
        /// filterColumn is concatenated into the SQL, so only the three known column names pass;
        /// anything else returns null. For tip "Sabit" no price range is checked. Otherwise the
        /// price must lie within [baslangic_fiyati, bitis_fiyati] inclusive, and the row with the
        /// highest start wins. The result is base*(1+pct/100)+extra rounded to 2 places away from
        /// zero: base 200, pct 25, extra 10 gives 260.00. No matching row returns null.
        /// </summary>
        private async Task<decimal?> GetAdjustedPriceAsync(SQLiteConnection conn, string storeDisplay, string supplier, string filterColumn, string filterValue, decimal basePrice) { if (filterColumn != "kategori" && filterColumn != "marka" && filterColumn != "tip") return null; bool fixedType = filterColumn == "tip" && string.Equals(filterValue, "Sabit", StringComparison.OrdinalIgnoreCase); string sql = @"
SELECT artis_orani,ek_tutar
FROM karoranlari
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t
  AND " + filterColumn + @"=@f " + (fixedType ? string.Empty : " AND @p>=CAST(baslangic_fiyati AS REAL) AND @p<=CAST(bitis_fiyati AS REAL) ") + @"
ORDER BY CAST(baslangic_fiyati AS REAL) DESC
LIMIT 1;"; using (var cmd = new SQLiteCommand(sql, conn)) { cmd.Parameters.AddWithValue("@m", storeDisplay); cmd.Parameters.AddWithValue("@t", supplier); cmd.Parameters.AddWithValue("@f", filterValue ?? string.Empty); cmd.Parameters.AddWithValue("@p", basePrice); using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync()) { if (!await rdr.ReadAsync()) return null; var pct = ParseDecimal(SafeString(rdr["artis_orani"])); var extra = ParseDecimal(SafeString(rdr["ek_tutar"])); return Math.Round(basePrice * (1m + (pct / 100m)) + extra, 2, MidpointRounding.AwayFromZero); } } }
        /// <summary>
        /// Rules are tried in priority order: the category path, then the brand, then the ranged
        /// type "Aralıklı", then the fixed type "Sabit". The first rule that returns a value wins,
        /// and KaynakAdi is used as the supplier. Null means no rule applied.
        /// </summary>
        private async Task<decimal?> GetProductAdjustedPriceAsync(SQLiteConnection conn, string storeDisplay, ProductRecord product, decimal basePrice) { var adjusted = await GetAdjustedPriceAsync(conn, storeDisplay, product.KaynakAdi, "kategori", product.KategoriYolu, basePrice); if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, storeDisplay, product.KaynakAdi, "marka", product.Marka, basePrice); if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, storeDisplay, product.KaynakAdi, "tip", "Aralıklı", basePrice); if (!adjusted.HasValue) adjusted = await GetAdjustedPriceAsync(conn, storeDisplay, product.KaynakAdi, "tip", "Sabit", basePrice); return adjusted; }

        /// <summary>
        /// Returns the blacklisted product codes for one store and supplier on the Trendyol
        /// platform. The set ignores case, so codes differing only in case count as one.
        /// </summary>
        private async Task<HashSet<string>> LoadBlacklistAsync(string storeDisplay, string supplier)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A missing database file yields an empty set without opening a connection.
            if (!File.Exists(_blacklistDbPath)) return result;
            // BusyTimeout makes SQLite wait up to 15 seconds on a locked database instead of
            // failing at once.
            using (var conn = new SQLiteConnection("Data Source=" + _blacklistDbPath + ";Version=3;BusyTimeout=15000;"))
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT urun_kodu FROM kara_liste
WHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeDisplay);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            string code = SafeString(rdr[0]).Trim();
                            // Codes that are blank after trimming are skipped.
                            if (code.Length > 0) result.Add(code);
                        }
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Reloads the whole word list, ordered longest first, then name. This order lets cleaning
        /// remove longer phrases before shorter words they contain.
        /// </summary>
        private async Task RefreshTrendyolForbiddenWordCacheAsync()
        {
            var words = new List<string>();
            using (var conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                using (var cmd = new SQLiteCommand(@"
SELECT kelime
FROM trendyol_yasakli_kelimeler
WHERE IFNULL(TRIM(kelime),'')<>''
ORDER BY LENGTH(kelime) DESC, kelime;", conn))
                using (var rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {
                        string value = SafeString(rdr[0]).Trim();
                        if (value.Length > 0) words.Add(value);
                    }
                }
            }
            // Swaps in the whole list under the lock, so copies already taken by readers keep
            // their old contents.
            lock (_trendyolForbiddenWordLock) _trendyolForbiddenWordCache = words;
        }

        private List<string> GetTrendyolForbiddenWordsSnapshot()
        {
            // Returns a copy so callers can iterate without holding the lock while
            // AddTrendyolForbiddenWordAsync changes the list.
            lock (_trendyolForbiddenWordLock) return new List<string>(_trendyolForbiddenWordCache);
        }

        private async Task AddTrendyolForbiddenWordAsync(string word, string sourceDetail)
        {
            // Strips surrounding whitespace and straight or curly quotes, then collapses inner
            // whitespace. For example, `  "orijinal   ürün" ` becomes `orijinal ürün`.
            string clean = (word ?? string.Empty).Trim().Trim('"', '\'', '“', '”');
            clean = Regex.Replace(clean, @"\s+", " ").Trim();
            if (clean.Length == 0) return;
            using (var conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // OR IGNORE turns a constraint conflict into a no-op instead of an exception.
                using (var cmd = new SQLiteCommand(@"
INSERT OR IGNORE INTO trendyol_yasakli_kelimeler(kelime,kaynak_detay)
VALUES(@k,@d);", conn))
                {
                    cmd.Parameters.AddWithValue("@k", clean);
                    cmd.Parameters.AddWithValue("@d", ShortText(sourceDetail, 3000));
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            // The cache is updated only after the insert succeeds. A case-insensitive check avoids
            // duplicates, and re-sorting keeps the longest-first order that cleaning relies on.
            lock (_trendyolForbiddenWordLock)
            {
                if (!_trendyolForbiddenWordCache.Any(x => string.Equals(x, clean, StringComparison.OrdinalIgnoreCase)))
                {
                    _trendyolForbiddenWordCache.Add(clean);
                    _trendyolForbiddenWordCache = _trendyolForbiddenWordCache.OrderByDescending(x => x.Length).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }
        }

        /// <summary>
        /// Pulls forbidden words named in a rejection message. Three forms are tried: a quoted word
        /// followed by "yasaklı kelime", a "yasaklı kelime(ler):" list, and an English
        /// forbidden/banned/prohibited word in quotes. Each "words" capture is split on comma,
        /// semicolon or pipe. For example, "Yasaklı kelimeler: replika, çakma." yields "replika"
        /// and "çakma", because the list stops at the period.
        /// </summary>
        private static List<string> ExtractExplicitTrendyolForbiddenWords(string rejectInfo)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(rejectInfo)) return result;

            string[] patterns = new string[]
            {
                @"(?:\""(?<words>[^\""]+)\""|“(?<words>[^”]+)”|'(?<words>[^']+)')\s*yasakl[ıi]\s+kelime",
                @"yasakl[ıi]\s+kelim(?:e|eler)[^:\""“”']*[:\-]\s*[\""“”']?(?<words>[^\""“”'\.\r\n]+)",
                @"(?:forbidden|banned|prohibited)\s+words?[^:\""“”']*[:\-]?\s*[\""“”'](?<words>[^\""“”']+)[\""“”']"
            };

            foreach (string pattern in patterns)
            {
                foreach (Match match in Regex.Matches(rejectInfo, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    foreach (string raw in match.Groups["words"].Value.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string word = raw.Trim().Trim('"', '\'', '“', '”');
                        word = Regex.Replace(word, @"\s+", " ").Trim();
                        if (word.Length == 0 || result.Any(x => string.Equals(x, word, StringComparison.OrdinalIgnoreCase))) continue;
                        result.Add(word);
                    }
                }
                // Stops at the first pattern that yields any word, so later, looser patterns add
                // nothing.
                if (result.Count > 0) break;
            }

            return result;
        }

        private static string CleanTextFromTrendyolForbiddenWords(string text, IEnumerable<string> words)
        {
            // Null text gives "", and null words return the text untouched.
            if (string.IsNullOrWhiteSpace(text) || words == null) return text ?? string.Empty;
            string result = text;

            foreach (string word in words.Where(x => !string.IsNullOrWhiteSpace(x)).OrderByDescending(x => x.Length))
            {
                string clean = word.Trim();

                // Unicode-aware, non-overlapping word boundaries.  İ/ı/ö/ü/ş/ç are letters,
                // therefore a forbidden phrase cannot partially delete the beginning or end of a larger word.
                string escapedTokens = string.Join(
                    @"\s+",
                    Regex.Split(clean, @"\s+")
                        .Where(x => x.Length > 0)
                        .Select(Regex.Escape));
                if (escapedTokens.Length == 0) continue;

                // A phrase's tokens are joined with \s+, so extra spacing in the text still
                // matches. The lookarounds reject a match touching a letter or digit: "orijinal"
                // is removed from "orijinal deri" but "orijinaller" stays. For example, "Orijinal
                // deri çanta, orijinal" becomes "deri çanta,".
                string pattern = @"(?<![\p{L}\p{N}])" + escapedTokens + @"(?![\p{L}\p{N}])";
                result = Regex.Replace(result, pattern, " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // Removing a word leaves a space. This step collapses spaces, pulls punctuation back
            // onto the preceding word, and merges repeated , ; : separators.
            result = Regex.Replace(result, @"\s+", " ").Trim();
            result = Regex.Replace(result, @"\s+([,.;:!?])", "$1");
            result = Regex.Replace(result, @"([,;:])\s*\1+", "$1 ");
            return result.Trim();
        }

        /// <summary>
        /// Ürün açıklamasında Trendyol'a gönderilmeyecek uygulama/iletişim bilgilerini temizler.
        /// </summary>
        private static string CleanTextForTrendyolDescriptionPolicy(string text)
        {
            // Blank input returns "" rather than the input.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Decoding first lets encoded markup such as &lt;br&gt; be handled by the tag rules
            // below.
            string result = WebUtility.HtmlDecode(text);
            // Script and style blocks are removed with their contents. Singleline lets a block
            // span several lines.
            result = Regex.Replace(result, @"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Line breaks and block-closing tags become newlines so the segment split below breaks
            // there. Other tags become spaces.
            result = Regex.Replace(result, @"<\s*(br|/p|/div|/li|/tr|/h[1-6])\s*/?\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            result = Regex.Replace(result, @"<[^>]+>", " ", RegexOptions.Singleline);

            // URL/e-posta/açık telefon alanlarını cümle bazında değil, doğrudan maskelenmiş değer olarak çıkar.
            result = Regex.Replace(
                result,
                @"(?i)\b(?:https?\s*\\?\s*:\s*//|www\.)\S+|\b[\p{L}\p{N}._%+\-]+@[\p{L}\p{N}.\-]+\.[A-Za-z]{2,}\b|\b[\p{L}\p{N}\-]+\.(?:com\.tr|net\.tr|org\.tr|com|net|org)\b(?:/\S*)?",
                " ",
                RegexOptions.CultureInvariant);
            // Removes a phone number: an optional +90, an optional leading 0, a 5xx mobile or
            // 2xx–4xx area prefix, then seven more digits with spaces, dots, brackets or dashes
            // allowed between them. For example, "0 (532) 123 45 67" is removed. The digit
            // lookarounds stop it from cutting a match out of a longer number.
            result = Regex.Replace(
                result,
                @"(?<!\d)(?:\+?90[\s.()\-]*)?(?:0[\s.()\-]*)?(?:5\d{2}|[2-4]\d{2})(?:[\s.()\-]*\d){7}(?!\d)",
                " ",
                RegexOptions.CultureInvariant);

            // Terms are matched as substrings of NormalizeText(segment), not as whole words. A
            // stem like "telefon numar" catches longer forms such as "telefon numarasi".
            string[] forbiddenSegments = new string[]
            {
                "bizimle iletisime", "iletisime gecebil", "iletisim bilgiler", "musteri hizmetleri", "whatsapp", "bizi arayin", "bize ulasin",
                "telefon numar", "telefon:", "internet sitesi", "web sitesi", "soru sor", "siparis notu", "siparisinizde tercih",
                "stok durumuna gore gonder", "stoktan gonder", "iade ve degisim", "iade degisim", "iade kosul", "satis iade kosul", "satis/iade kosul",
                "kargo ucreti", "gidis gelis kargo", "kargo bedeli", "hasarli teslim", "tutanak tuttur", "rapor tuttur",
                "teslimat adres", "bayi girisi", "sitemizi ziyaret"
            };

            var kept = new List<string>();
            // Splits on newline runs or after . ! ? ;. A whole segment is dropped if any term
            // occurs in it, not just the term itself.
            foreach (string rawSegment in Regex.Split(result, @"(?:\r?\n)+|(?<=[.!?;])\s+"))
            {
                string segment = Regex.Replace(rawSegment ?? string.Empty, @"\s+", " ").Trim();
                if (segment.Length == 0) continue;
                string normalized = NormalizeText(segment);
                if (forbiddenSegments.Any(term => normalized.Contains(term))) continue;
                kept.Add(segment);
            }

            result = string.Join(" ", kept);
            result = Regex.Replace(result, @"\s+", " ").Trim();
            result = Regex.Replace(result, @"\s+([,.;:!?])", "$1");
            result = Regex.Replace(result, @"([,;:])\s*\1+", "$1 ");
            // Also trims separators left at either end after segments were dropped.
            return result.Trim(' ', '-', '|', ',', ';');
        }

        /// <summary>
        /// Null product returns null. The cache shortcut is used only for plain matching, with no
        /// healing store and no forced category.
        /// </summary>
        private async Task<MatchHeader> CreateMatchVersionAsync(ProductRecord product, string healingStoreId, string healingReason, long? forcedCategoryId, HashSet<long> excludedCategories)
        {
            if (product == null) return null;
            if (string.IsNullOrWhiteSpace(healingStoreId) && !forcedCategoryId.HasValue)
            {
                var cached = await TryCreateMatchFromCacheAsync(product);
                if (cached != null) return cached;
            }

            using (BeginProductLogScope(product))
            {
                var inheritedLease = _currentAiTurnLease.Value;
                // A flow that already holds an AI turn lease runs directly instead of waiting on
                // the gate a second time.
                if (inheritedLease != null)
                {
                    return await CreateMatchVersionWithinProductTurnAsync(product, healingStoreId, healingReason, forcedCategoryId, excludedCategories);
                }

                var runToken = GetRunCancellationToken();
                AppendLog("[ÜRÜN AI SIRASI BEKLİYOR] Ürünün bütün AI adımları için yerel sıra bekleniyor");
                // Waiting observes the run token. A cancellation throws here, before the try, so
                // Release is not called for a slot that was never taken.
                await _aiWholeProductTurnGate.WaitAsync(runToken);
                try
                {
                    AppendLog("[ÜRÜN AI SIRASI ALINDI] Yerel bütün-ürün sırası alındı");
                    // Each product gets its own turn lease and a fresh category-scan budget for
                    // all of its AI steps.
                    var lease = BeginAiTurnScope(product.UrunKodu);
                    BeginCategoryScanBudget();
                    try
                    {
                        return await CreateMatchVersionWithinProductTurnAsync(product, healingStoreId, healingReason, forcedCategoryId, excludedCategories);
                    }
                    finally
                    {
                        // The inherited lease, null on this path, is passed back so the previous
                        // scope can be restored.
                        await EndAiTurnScopeAsync(lease, inheritedLease);
                    }
                }
                finally
                {
                    // Runs even if matching or ending the scope throws, so the gate slot is always
                    // returned.
                    _aiWholeProductTurnGate.Release();
                    AppendLog("[ÜRÜN AI SIRASI BIRAKILDI] Yerel bütün-ürün sırası bırakıldı");
                }
            }
        }
    }
}
