/*
 * Turns one product, or one of its variants, into a pending marketplace send for one store, or
 * returns null with a log line when it must be skipped. BuildOnePendingItemAsync runs a fixed
 * chain of gates: barcode, known listing state, reject count, store sale filters, recent-send and
 * brand-reject guards, stock, match resolution, text cleanup, images, attributes, VAT and price.
 * It ends with a DELETE_ONLY item or a CREATE/UPDATE item carrying a JSON payload. A lock-guarded
 * static set of attribute names learned from reject texts is shared by every store. The set is
 * refreshed from reject history before attributes are filtered. Each history query opens its own
 * connection through OpenTargetConnection.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Http;
using Google.Apis.Services;
using Microsoft.Web.WebView2.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenAI;
using OpenAI.Chat;
using OpenAI.Embeddings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Red metninde görsel linki istediği söylenen özellikler hafızaya alınır ve
        /// bütün mağazalara aynı anda uygulanır.
        /// </summary>
        private static void GorselOzellikOgren(string redMetni)
        {
            // Empty or whitespace reject text adds nothing, so callers can pass database values
            // without checking them first.
            if (string.IsNullOrWhiteSpace(redMetni))
                return;
            // Each regex match adds the attribute name from its first capture group. One reject
            // text can name several attributes.
            foreach (Match mt in GorselLinkiRedi.Matches(redMetni))
            {
                // Names are stored in normalized form because GorselLinkiIsteyenOzellik looks them
                // up after the same NormalizeText call. A raw name would never match.
                string ad = NormalizeText(mt.Groups[1].Value);
                if (ad.Length == 0)
                    continue;
                // The set is static and shared across all stores and concurrent sends, so every
                // add takes the same lock that readers use.
                lock (_gorselOzellikKilidi)
                    _ogrenilenGorselOzellikleri.Add(ad);
            }
        }

        /// <summary>
        /// Red geçmişindeki görsel linki isteyen mesajlardan öğrenilen özellikleri
        /// en fazla 10 dakikada bir veritabanından yeniden yükler.
        /// </summary>
        private async Task GorselOzellikleriniTazeleAsync()
        {
            // Checking and stamping the time in one locked block means only the first caller in a
            // ten-minute window reads the database. The others return at once.
            lock (_gorselOzellikKilidi)
            {
                if ((DateTime.Now - _gorselOzellikOkunma).TotalMinutes < 10)
                    return;
                // The stamp is set before the read. If the read throws, the catch below ignores it
                // and no new attempt is made until ten minutes have passed. Names already learned
                // stay, because this path only adds.
                _gorselOzellikOkunma = DateTime.Now;
            }
            try
            {
                using (SQLiteConnection conn = OpenTargetConnection())
                {
                    await conn.OpenAsync();
                    // Only reject texts containing the phrase in the LIKE pattern are read.
                    // DISTINCT stops the same text from being parsed again.
                    const string sql = @"SELECT DISTINCT reject_info FROM trendyol_magaza_red_gecmisi WHERE reject_info LIKE '%linki gerektiren%';";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        // Each row goes through GorselOzellikOgren, so the regex decides which
                        // names are learned. Rows whose text has no match add nothing.
                        while (await rdr.ReadAsync())
                            GorselOzellikOgren(SafeString(rdr[0]));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether an attribute expects a file or image link. A name learned from reject
        /// history matches only on exact normalized equality. Otherwise any keyword substring of
        /// the normalized name is enough. For example, a name containing "sertifika" returns true
        /// even if it was never rejected. Null or whitespace names return false.
        /// </summary>
        private static bool GorselLinkiIsteyenOzellik(string ozellikAdi)
        {
            if (string.IsNullOrWhiteSpace(ozellikAdi))
                return false;
            string txt = NormalizeText(ozellikAdi);
            // Red geçmişinden öğrenilen isimler her mağazaya aynı anda uygulanır.
            lock (_gorselOzellikKilidi)
            {
                if (_ogrenilenGorselOzellikleri.Contains(txt))
                    return true;
            }
            // The keywords are compared against the normalized text, so new keywords must be
            // written in that normalized form to ever match.
            return txt.Contains("gorsel") || txt.Contains("resim")
                || txt.Contains("resm") || txt.Contains("image")
                || txt.Contains("fotograf")
                || txt.Contains("dosya") || txt.Contains("belge")
                || txt.Contains("sertifika") || txt.Contains("rapor")
                || txt.Contains("analiz test") || txt.Contains("materyal analiz")
                || txt.Contains("test sonuc") || txt.Contains("link") || txt.Contains("url")
                || txt.Contains("pdf");
        }

        /// <summary>
        /// Upserts by AttributeId: the first entry with the same id is replaced, otherwise the
        /// selection is appended. A null selection is ignored. This lets variant slots override the
        /// match-level value for the same attribute.
        /// </summary>
        private static void MergeSelection(List<AttributeSelection> list, AttributeSelection selection)
        {
            if (selection == null)
                return;
            int ix = list.FindIndex(x => x.AttributeId == selection.AttributeId);
            if (ix >= 0)
            {
                list[ix] = selection;
                return;
            }
            list.Add(selection);
        }

        /// <summary>
        /// Turns selections into the payload's attribute array. A ValueId wins over CustomValue. A
        /// selection with neither is left out rather than sent empty. For example, {id 47, ValueId
        /// null, CustomValue "Pamuk"} becomes {"attributeId":47,"customAttributeValue":"Pamuk"}.
        /// </summary>
        private static JArray BuildTrendyolAttributes(List<AttributeSelection> selections)
        {
            JArray arr = new JArray();
            foreach (AttributeSelection s in selections)
            {
                JObject o = new JObject
                {
                    { "attributeId", s.AttributeId }
                };
                if (s.ValueId.HasValue)
                    o["attributeValueId"] = s.ValueId.Value;
                else if (!string.IsNullOrWhiteSpace(s.CustomValue))
                    o["customAttributeValue"] = s.CustomValue;
                else
                    continue;
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Returns null when the item must be skipped, and callers rely on that to leave the
        /// store's batch unchanged. The gates run in order, so a cheap or cached rejection stops
        /// before price, image and attribute work. The snapshot is used as a cache and is changed
        /// when a state is loaded from storeStateConn.
        /// </summary>
        private async Task<PendingSendItem> BuildOnePendingItemAsync(
            SQLiteConnection main,
            TrendyolStoreInfo store,
            string storeDisplay,
            ProductRecord product,
            ProductVariantSource variant,
            string productMainId,
            string finalBarcode,
            long brandId,
            int criticalStock,
            StoreProductSnapshot snapshot,
            SQLiteConnection storeStateConn = null)
        {
            // An empty barcode, or one longer than 40 characters, is dropped before any lookup,
            // because the barcode is the key for every later query and is also sent as stockCode.
            if (string.IsNullOrWhiteSpace(finalBarcode) || finalBarcode.Length > 40)
            {
                AppendLog("[ATLA] " + product.UrunKodu + " barkod boş veya 40 karakterden uzun.");
                return null;
            }
            // The in-memory snapshot is checked first. Only on a miss, and only when a store
            // connection is given, is stored state read. A state found there is added to the
            // snapshot so later variants in the same run find it.
            MarketplaceProductState local = snapshot.Find(finalBarcode);
            if (local == null && storeStateConn != null)
            {
                local = await GetStoredMarketplaceProductStateAsync(storeStateConn, store.MagazaId, finalBarcode);
                if (local != null)
                    snapshot.Add(local);
            }
            // Approved, pending and other non-rejected listings are left alone. Only barcodes with
            // no known listing (local null) or a rejected one go further.
            if (local != null && local.IsApproved)
                return null;
            if (local != null && local.IsPending)
                return null;
            if (local != null && !local.IsRejected)
                return null;

            int toplamRed = await GetMagazaRedSayisiAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
            // From five rejects on, the product is not resent. With a rejected listing and a known
            // match, it returns a DELETE_ONLY item with an empty payload to remove the listing.
            // Otherwise it returns null. For example, a count of 5 with local rejected and a match
            // found gives DELETE_ONLY; a count of 5 with local null gives null.
            if (toplamRed >= 5)
            {
                if (local != null && local.IsRejected)
                {
                    MatchHeader silmek =
                        await GetBestMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu)
                        ?? await GetLastSentMatchAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu, finalBarcode);
                    if (silmek != null)
                    {
                        AppendLog("[VAZGEÇİLDİ] " + store.MagazaAdi + " / " + product.UrunKodu + " toplam " + toplamRed + " kez red aldı (tavan "
                            + 5 + "); reddedilmiş ilanı silinecek, YENİDEN AÇILMAYACAK.");
                        PendingSendItem silme = new PendingSendItem
                        {
                            Operation = "DELETE_ONLY",
                            Product = product,
                            Match = silmek,
                            Barcode = finalBarcode,
                            Payload = new JObject()
                        };
                        return silme;
                    }
                }
                AppendLog("[VAZGEÇİLDİ] " + store.MagazaAdi + " / " + product.UrunKodu + " toplam " + toplamRed + " kez red aldı (tavan "
                    + 5 + "); tekrar gönderilmeyecek. Sicil temizlenirse yeniden denenir.");
                return null;
            }

            // Mağaza anlık filtreleri (kategori ve marka) son kontrol noktası.
            Tuple<HashSet<string>, HashSet<string>> satisFiltresi =
                await SatisFiltreleriniGetirAsync(store.MagazaId, product.KaynakAdi);
            // Item1 holds the allowed category paths and Item2 the allowed brands. An empty set
            // means no filter. Categories are compared as stored, with only null mapped to empty,
            // while brands are trimmed first, so stored filter values must follow the same form.
            if (satisFiltresi.Item1.Count > 0
                && !satisFiltresi.Item1.Contains((product.KategoriYolu ?? "")))
            {
                if (TekUrunModu)
                    AppendLog("[ATLA] " + product.UrunKodu + " ürünün kategorisi ('" + product.KategoriYolu + "') bu mağazanın satış filtresinde seçili değil.");
                return null;
            }
            if (satisFiltresi.Item2.Count > 0
                && !satisFiltresi.Item2.Contains((product.Marka ?? "").Trim()))
            {
                if (TekUrunModu)
                    AppendLog("[ATLA] " + product.UrunKodu + " ürünün markası ('" + (product.Marka ?? "").Trim() + "') bu mağazanın satış filtresinde seçili değil.");
                return null;
            }

            // The double-send guard runs only for barcodes with no known listing. A rejected
            // listing skips it, so resending after a reject is not blocked by the earlier
            // successful send.
            bool sonGonderimBekliyor = local == null;
            if (sonGonderimBekliyor)
                sonGonderimBekliyor = await HasRecentAcceptedSendAsync(store.MagazaId, product.KaynakAdi, finalBarcode);
            if (sonGonderimBekliyor)
            {
                if (TekUrunModu)
                    AppendLog("[ATLA] " + product.UrunKodu + " / " + finalBarcode + " son birkaç saat içinde Trendyol'a gönderildi ve kabul edildi ya da sonucu bekleniyor; tekrar gönderilmedi.");
                return null;
            }

            if (local == null)
            {
                long dogrulanmamisMarkaRedId = await GetUnresolvedBrandRejectIdAsync(
                    store.MagazaId, product.KaynakAdi, product.UrunKodu, finalBarcode);
                // Blocks only when the latest unresolved brand reject used the same brand ID being
                // sent now. Once the brand mapping yields a different ID, the send goes ahead.
                if (dogrulanmamisMarkaRedId > 0 && dogrulanmamisMarkaRedId == brandId)
                {
                    AppendLog("[MARKA RED BEKLİYOR] " + store.MagazaAdi + " / " + finalBarcode
                        + " aynı manuel marka ID'si daha önce reddedilmiş; marka_eslestirme değişene kadar gönderilmeyecek.");
                    return null;
                }
            }

            // Variant stock is floored at 0, and SafeIntText also clamps parsed values below zero.
            // The result is capped at 20000. For example, stock 25000 is sent as 20000. Critical
            // stock 5 with stock 5 is skipped, while stock 6 passes.
            int quantity = variant == null ? SafeIntText(product.Stok) : Math.Max(0, variant.Stock);
            quantity = Math.Min(20000, quantity);
            if (quantity <= 0 || (criticalStock > 0 && quantity <= criticalStock))
            {
                if (TekUrunModu)
                    AppendLog("[ATLA] " + product.UrunKodu + " / " + finalBarcode + " stok yok ya da kritik stok eşiğinde (stok=" + quantity + (criticalStock > 0 ? ", eşik=" + criticalStock : "") + ").");
                return null;
            }
            // A rejected listing is updated in place unless its ContentId is the
            // LOCAL_CREATE_FAILED marker. That marker, or no listing at all, leads to a fresh
            // CREATE.
            string operation = local != null && local.IsRejected
                && !string.Equals(local.ContentId, "LOCAL_CREATE_FAILED", StringComparison.Ordinal)
                ? "UPDATE" : "CREATE";
            MatchHeader match;
            if (local != null && local.IsRejected)
            {
                MatchHeader sonGonderilen = await GetLastSentMatchAsync(
                    store.MagazaId, product.KaynakAdi, product.UrunKodu, finalBarcode);
                // The rejected version and category come from the last sent match, with a category
                // on the listing taking priority. Both are 0 when nothing was sent before, and
                // they are used only for recording the reject issues.
                int rejectedVersion = sonGonderilen == null ? 0 : sonGonderilen.Version;
                long rejectedCategoryId = local.CategoryId > 0 ? local.CategoryId
                    : (sonGonderilen == null ? 0 : sonGonderilen.CategoryId);
                RejectIssueFlags rejectIssues = AnalyzeRejectIssues(local.RejectInfo);
                await RecordStoreRejectIssuesAsync(store, product, rejectedVersion, rejectedCategoryId, local.BrandId, finalBarcode, local.RejectInfo, rejectIssues);
                // Issues are recorded before this check, so even a reject that needs a person is
                // kept in history. The old and new brand IDs are both passed, which suggests a
                // changed brand can clear a brand block.
                if (HasBlockingManualRejectIssue(rejectIssues, local.BrandId, brandId))
                {
                    AppendLog("[MANUEL RED] " + store.MagazaAdi + " / " + finalBarcode + " / "
                        + FormatRejectIssueFlags(rejectIssues) + " / "
                        + ShortText(Services.PazaryeriHataMetni.Sadelestir(local.RejectInfo), 350));
                    return null;
                }
                // The check order decides the branch: healable issues get a newly prepared
                // treatment version, a manual brand issue reuses the store's best match, and
                // anything else is treated as a technical reject.
                if (HasAutomaticallyHealableRejectIssue(rejectIssues))
                {
                    MatchHeader redEdilenEslestirme = sonGonderilen ?? await GetActiveMatchAsync(
                        product.KaynakAdi, product.UrunKodu);
                    match = await PrepareAutomaticTreatmentVersionAsync(
                        store, product, local.RejectInfo, rejectIssues, redEdilenEslestirme, rejectedVersion);
                }
                else if (HasRejectIssue(rejectIssues, RejectIssueFlags.BrandManual))
                    match = await GetBestMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
                else
                {
                    // Bilinen otomatik tedavi üretmediğimiz teknik red: aynı barkod aynı sebeple
                    // daha önce de reddedildiyse yeniden gönderilmez.
                    if (await HasOldIdenticalTechnicalRejectAsync(
                        store.MagazaId, product.KaynakAdi, product.UrunKodu, finalBarcode, local.RejectInfo))
                    {
                        AppendLog("[TEKNİK RED KALICI] " + store.MagazaAdi + " / " + finalBarcode
                            + " aynı teknik sebeple daha önce de reddedilmiş; tekrar gönderilmedi. Sebep: "
                            + ShortText(Services.PazaryeriHataMetni.Sadelestir(local.RejectInfo), 200));
                        return null;
                    }
                    // The match that was last sent is reused, so a technical reject with a new
                    // reason is retried with the same content.
                    match = sonGonderilen ?? await GetBestMatchForStoreAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
                }
            }
            else
            {
                // Trendyol bu barkodla mağazada zaten bir ürün olduğunu söylediyse yeniden oluşturulmaz.
                if (await AyniBarkodEngeliAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu, finalBarcode))
                {
                    AppendLog("[MAĞAZADA AYNI BARKOD VAR] " + store.MagazaAdi + " / " + finalBarcode
                        + " Trendyol bu barkodla mağazada zaten bir ürün olduğunu söyledi (arşivde ya da başka bir ilanda olabilir);"
                        + " 3 gün yeniden oluşturulmayacak. Trendyol satıcı panelinde barkodu kontrol edin.");
                    return null;
                }
                // A listing that has never been sent needs a match usable for this store. A null
                // result falls through to the shared skip below.
                match = await EnsureUsableMatchForStoreAsync(store, product);
            }
            // In single-product mode, a stored reject reason changes the log to point at manual
            // correction instead of a missing match.
            if (match == null)
            {
                if (TekUrunModu)
                {
                    string redSebebi = await GetLastRejectReasonAsync(store.MagazaId, product.KaynakAdi, product.UrunKodu);
                    AppendLog("[ATLA] " + product.UrunKodu + (string.IsNullOrWhiteSpace(redSebebi)
                        ? " bu mağaza için kullanılabilir ürün bazlı eşleştirme yok."
                        : " bu mağazadaki önceki red elle düzeltme istiyor (marka/görsel/kural): " + ShortText(redSebebi, 250)));
                }
                return null;
            }

            // Word rules are applied to the match's override title, or else the product name. The
            // description is then cleaned of forbidden words and the description policy, in that
            // order. The title goes only through the forbidden-word pass.
            string kelimeUygulanmisAd = Services.UrunAdiKelimeKurali.Uygula(PlatformName, storeDisplay,
                product.KaynakAdi ?? string.Empty, FirstNonEmpty(match.OverrideTitle, product.UrunAdi), product.UrunKodu);
            string rawTitle = kelimeUygulanmisAd.Trim();
            string description = FirstNonEmpty(match.OverrideDescription, product.Aciklama);
            List<string> forbidden = GetTrendyolForbiddenWordsSnapshot();
            string titleBeforeUrlHeal = CleanTextFromTrendyolForbiddenWords(rawTitle, forbidden);
            string descBeforeUrlHeal = CleanTextFromTrendyolForbiddenWords(description, forbidden);
            string title = titleBeforeUrlHeal;
            string descBeforePolicy = descBeforeUrlHeal;
            string cleanedDescription = CleanTextForTrendyolDescriptionPolicy(descBeforePolicy);
            // The comparisons use ordinal equality, so any character-level change by a filter is
            // logged.
            if (!string.Equals(rawTitle, title, StringComparison.Ordinal) || !string.Equals(description, descBeforeUrlHeal, StringComparison.Ordinal))
                AppendLog("[YASAKLI KELİME FİLTRE] " + product.UrunKodu + " Trendyol kelime havuzuna göre başlık/açıklama temizlendi.");
            if (!string.Equals(descBeforePolicy, cleanedDescription, StringComparison.Ordinal))
                AppendLog("[AÇIKLAMA POLİTİKA FİLTRE] " + product.UrunKodu + " iletişim/URL/satış-iade yönlendirmeleri açıklamadan temizlendi.");
            // An empty description is skipped, and so are titles outside 3–100 characters and
            // descriptions over 30000. Each limit is checked on the cleaned text, so a filter can
            // push a valid source into a skip.
            if (cleanedDescription.Length == 0)
            {
                AppendLog("[ATLA] " + product.UrunKodu + " açıklama boş (kaynakta yok ya da filtre sonrası boşaldı); parti reddedilmesin diye gönderilmedi.");
                return null;
            }
            if (title.Length < 3 || title.Length > 100 ||
                cleanedDescription.Length > 30000)
            {
                AppendLog("[ATLA] " + product.UrunKodu + " Trendyol başlık/açıklama uzunluk kuralını sağlamıyor.");
                return null;
            }

            // Variant images are used only when the variant has some, and otherwise the product
            // images. Blank entries are dropped, at most eight are kept, and a single non-HTTPS
            // link rejects the whole item.
            List<string> images = variant != null && variant.Images.Count > 0 ? variant.Images : product.Images;
            images = images.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8).ToList();
            if (images.Count == 0 || images.Any(x => !x.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                AppendLog("[ATLA] " + product.UrunKodu + " geçerli HTTPS görseli yok.");
                return null;
            }

            // Attributes start from the match's saved selections. Age and colour are then filled
            // in against the category's attribute list before the variant slots are merged over
            // them.
            List<AttributeSelection> attributes = await GetMatchSelectionsAsync(match.Id);
            List<TyCategoryAttribute> payloadCategoryAttributes = await GetCategoryAttributesAsync(match.CategoryId);
            ApplyDeterministicAgeSelection(product, payloadCategoryAttributes, attributes);
            EksikZorunluRenkleriTamamla(product, payloadCategoryAttributes, attributes);
            if (variant != null)
            {
                List<VariantMatchRow> variantRows = await GetMatchVariantRowsAsync(match.Id);
                VariantMatchRow variantRow = variantRows.FirstOrDefault(x => string.Equals(x.Barcode, variant.Barcode, StringComparison.OrdinalIgnoreCase));
                // A variant with no AI row, or a row with both slots null, is held back. The
                // barcode is compared case-insensitively.
                if (variantRow == null || (variantRow.Slot1 == null && variantRow.Slot2 == null))
                {
                    AppendLog("[VARYANT BEKLİYOR] " + product.UrunKodu + " / " + variant.Barcode + " AI varyant eşleşmesi yok.");
                    return null;
                }
                MergeSelection(attributes, variantRow.Slot1);
                MergeSelection(attributes, variantRow.Slot2);
            }

            // Awaited here so that the learned link-attribute names are current before the filter
            // below uses GorselLinkiIsteyenOzellik.
            await GorselOzellikleriniTazeleAsync();
            // Only free-text selections are checked. Ones with a ValueId, or with an empty value,
            // always stay. A value already starting with "http" also stays.
            attributes.RemoveAll(delegate(AttributeSelection sel)
            {
                if (sel == null || sel.ValueId.HasValue || string.IsNullOrWhiteSpace(sel.CustomValue))
                    return false;
                TyCategoryAttribute attr = payloadCategoryAttributes.FirstOrDefault(a => a.AttributeId == sel.AttributeId);
                string ad = sel.AttributeName;
                // The selection's own name is preferred. The category attribute name is used as a
                // fallback, and a missing name makes GorselLinkiIsteyenOzellik return false, so
                // the selection is kept.
                if (string.IsNullOrWhiteSpace(ad))
                    ad = attr == null ? null : attr.AttributeName;
                if (!GorselLinkiIsteyenOzellik(ad))
                    return false;
                if (sel.CustomValue.TrimStart().StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    return false;
                // A required attribute whose normalized name contains "(on)" is kept and its value
                // replaced with the first image URL. Every other link-type attribute with plain
                // text is removed from the payload.
                if (attr != null && attr.Required
                    && NormalizeText(ad).Contains("(on)")
                    && images.Count > 0)
                {
                    sel.CustomValue = images[0];
                    AppendLog("[DOSYA/GÖRSEL ÖZELLİK] " + product.UrunKodu + " / '" + ad + "' zorunlu ve görsel linki bekliyor; ürünün ilk görseli verildi.");
                    return false;
                }
                AppendLog("[DOSYA/GÖRSEL ÖZELLİK AYIKLANDI] " + product.UrunKodu + " / '" + ad + "' alanı dosya ya da görsel linki bekliyor; elimizdeki metin değeri partiye alınmadı (Trendyol reddediyordu).");
                return true;
            });

            // Origin is treated as required when the category says so, or when the match's healing
            // reason contains an origin issue.
            bool originRequired = IsOriginRequiredForCategory(payloadCategoryAttributes)
                || HasRejectIssue(AnalyzeRejectIssues(match.HealingReason), RejectIssueFlags.Origin);
            string resolvedOrigin = ResolveOriginForSend(product, match, originRequired);
            // Negative or unparsable VAT is floored at 0 before mapping. For example, a source
            // rate of 18 is sent as 20, and the difference is logged.
            int kdvHam = Math.Max(0, SafeIntText(product.KdvOrani));
            int kdvGecerli = TrendyolGecerliKdv(kdvHam);
            if (kdvGecerli != kdvHam)
                AppendLog("[KDV ÇEVRİLDİ] " + product.UrunKodu + " / kaynakta %" + kdvHam
                    + " yazıyor; Trendyol yalnız 0-1-10-20 kabul ettiği için %"
                    + kdvGecerli + " gönderiliyor.");
            // stockCode reuses the barcode. dimensionalWeight is at least 1. Quantity and prices
            // are added below only after the price checks pass.
            JObject payload = new JObject
            {
                { "barcode", finalBarcode },
                { "title", title },
                { "productMainId", productMainId },
                { "brandId", brandId },
                { "categoryId", match.CategoryId },
                { "stockCode", finalBarcode },
                { "dimensionalWeight", Math.Max(1, SafeIntText(product.Desi)) },
                { "description", cleanedDescription ?? string.Empty },
                { "vatRate", kdvGecerli },
                { "images", new JArray(images.Select(x => new JObject { { "url", x } })) },
                { "attributes", BuildTrendyolAttributes(attributes) }
            };
            // Origin is added only when one was resolved, so the field is absent rather than
            // empty.
            if (!string.IsNullOrWhiteSpace(resolvedOrigin))
                payload["origin"] = resolvedOrigin;
            if (operation == "CREATE" || operation == "UPDATE")
            {
                // Variant price wins over product price. A price of zero or below skips the item
                // before any store pricing is computed.
                decimal sourcePrice = variant == null ? ParseDecimal(product.Fiyat) : ParseDecimal(variant.Price);
                if (sourcePrice <= 0)
                {
                    if (TekUrunModu)
                        AppendLog("[ATLA] " + product.UrunKodu + " / " + finalBarcode + " tedarikçi fiyatı 0.");
                    return null;
                }
                // A missing or non-positive adjusted price means the store has no usable margin,
                // and the item is not sent.
                decimal? adjusted = await GetProductAdjustedPriceAsync(main, storeDisplay, product, sourcePrice);
                if (!adjusted.HasValue || adjusted.Value <= 0)
                {
                    AppendLog("[KÂR ORANI YOK] " + store.MagazaAdi + " / " + product.UrunKodu + " gönderilmedi.");
                    return null;
                }
                // The list price is raised to at least the sale price. For example, a market price
                // of 90 with an adjusted price of 120 sends 120 for both. A market price of 150
                // stays 150.
                decimal listPrice = ParseDecimal(product.PiyasaFiyati);
                if (listPrice < adjusted.Value)
                    listPrice = adjusted.Value;
                payload["quantity"] = quantity;
                payload["salePrice"] = adjusted.Value;
                payload["listPrice"] = listPrice;
            }

            return new PendingSendItem
            {
                Operation = operation,
                Product = product,
                Match = match,
                Barcode = finalBarcode,
                Payload = payload
            };
        }

        /// <summary>
        /// Trendyol yalnız vatRate=0, 1, 10, 20 kabul eder. 8 → 10, 18 → 20;
        /// 1'in altı 0'a, 10'a kadar olanlar 10'a, üstündekiler 20'ye çevrilir.
        /// </summary>
        private static int TrendyolGecerliKdv(int ham)
        {
            if (ham == 0 || ham == 1 || ham == 10 || ham == 20)
                return ham;
            if (ham == 8) return 10;       // 8 → Trendyol'da 10'luk KDV oranı
            if (ham == 18) return 20;      // 18 → Trendyol'da 20'lik KDV oranı
            if (ham < 1) return 0;          // negatif → 0
            if (ham <= 10) return 10;       // 2-9 arası → 10
            return 20;                       // 11 ve üstü → 20
        }

        /// <summary>
        /// A whole-number parse with NumberStyles.Any and invariant culture is tried first. Its
        /// result, even a negative one, is returned as is. Only when that fails is ParseDecimal
        /// used, with the result clamped to 0..int.MaxValue and truncated. For example, if
        /// ParseDecimal yields 3.9, the result is 3.
        /// </summary>
        private static int SafeIntText(string value)
        {
            int direct;
            if (int.TryParse(value ?? string.Empty, NumberStyles.Any, CultureInfo.InvariantCulture, out direct))
                return direct;
            decimal parsed = ParseDecimal(value);
            if (parsed > int.MaxValue) return int.MaxValue;
            if (parsed < 0) return 0;
            return (int)parsed;
        }

        /// <summary>
        /// Returns true only when the latest non-DELETE history row for this barcode is SUCCESS or
        /// IN_PROGRESS, and a row with that same status exists inside its window. The window is 2
        /// hours for SUCCESS and 4 hours for IN_PROGRESS, measured against local time.
        /// </summary>
        private async Task<bool> HasRecentAcceptedSendAsync(string storeId, string supplier, string barcode)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // Son kayıt SUCCESS ya da IN_PROGRESS ise kısa bir çifte gönderim koruması uygulanır.
                const string latestSql = @"
SELECT status
FROM trendyol_magaza_gonderim_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND barkod=@b
  AND IFNULL(operation,'')<>'DELETE'
ORDER BY id DESC LIMIT 1;";
                string latestStatus;
                using (SQLiteCommand cmd = new SQLiteCommand(latestSql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@b", barcode);
                    latestStatus = SafeString(await cmd.ExecuteScalarAsync());
                    // Any latest status other than these two ends the check, so a failed latest
                    // attempt can be resent at once even if an older success is recent.
                    if (latestStatus != "SUCCESS" && latestStatus != "IN_PROGRESS")
                        return false;
                }
                const string sql = @"
SELECT COUNT(*) FROM trendyol_magaza_gonderim_gecmisi
WHERE magaza_id=@m AND tedarikci=@t AND barkod=@b
  AND IFNULL(operation,'')<>'DELETE'
  AND status=@s
  AND datetime(kayit_tarihi)>=datetime('now','localtime',@window);";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@b", barcode);
                    cmd.Parameters.AddWithValue("@s", latestStatus);
                    // The window string is passed as a SQLite datetime modifier. For example, a
                    // SUCCESS row recorded 1 hour ago returns true, while one from 3 hours ago
                    // returns false.
                    cmd.Parameters.AddWithValue("@window", latestStatus == "IN_PROGRESS" ? "-4 hours" : "-2 hours");
                    return Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
                }
            }
        }

        /// <summary>
        /// Returns the match header joined to the newest non-DELETE history row for this store,
        /// supplier, product and barcode, or null when there is none.
        /// </summary>
        private async Task<MatchHeader> GetLastSentMatchAsync(string storeId, string supplier, string productCode, string barcode)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                const string sql = @"
SELECT h.*
FROM trendyol_magaza_gonderim_gecmisi g
JOIN trendyol_urun_eslestirme h ON h.id=g.eslestirme_id
WHERE g.magaza_id=@m AND g.tedarikci=@t AND g.urun_kodu=@u AND g.barkod=@b
  AND IFNULL(g.operation,'')<>'DELETE'
ORDER BY g.id DESC LIMIT 1;";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@u", productCode);
                    cmd.Parameters.AddWithValue("@b", barcode);
                    using (SQLiteDataReader rdr = (SQLiteDataReader)await cmd.ExecuteReaderAsync())
                    {
                        if (await rdr.ReadAsync())
                            return ReadMatchHeader(rdr);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the brand ID from the newest BRAND reject that has no SUCCESS send recorded at
        /// or after it for the same barcode. The result is 0 when there is no such reject or the
        /// value does not parse as a number.
        /// </summary>
        private async Task<long> GetUnresolvedBrandRejectIdAsync(
            string storeId, string supplier, string productCode, string barcode)
        {
            using (SQLiteConnection conn = OpenTargetConnection())
            {
                await conn.OpenAsync();
                // The NOT EXISTS clause is what clears a brand reject: one later successful send
                // for the same store, supplier, product and barcode resolves it.
                const string sql = @"
SELECT r.brand_id
FROM trendyol_magaza_red_gecmisi r
WHERE r.magaza_id=@m AND r.tedarikci=@t AND r.urun_kodu=@u AND r.barkod=@b
  AND r.reject_type='BRAND' AND r.brand_id IS NOT NULL
  AND NOT EXISTS(
      SELECT 1 FROM trendyol_magaza_gonderim_gecmisi g
      WHERE g.magaza_id=r.magaza_id AND g.tedarikci=r.tedarikci
        AND g.urun_kodu=r.urun_kodu AND g.barkod=r.barkod
        AND g.status='SUCCESS'
        AND datetime(g.kayit_tarihi)>=datetime(r.kayit_tarihi)
  )
ORDER BY r.id DESC LIMIT 1;";
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@m", storeId);
                    cmd.Parameters.AddWithValue("@t", supplier);
                    cmd.Parameters.AddWithValue("@u", productCode);
                    cmd.Parameters.AddWithValue("@b", barcode);
                    return long.TryParse(SafeString(await cmd.ExecuteScalarAsync()), out long id) ? id : 0;
                }
            }
        }
    }
}
