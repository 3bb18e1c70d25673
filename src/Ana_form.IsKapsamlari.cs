/*
 * Holds small classes nested in the main form, each carrying the state for one piece of
 * marketplace work. They fetch one page of a Hepsiburada listing with retries, gather our products
 * by SKU and keep track of repeated SKUs, generate SKUs and start the Trendyol sync. They also
 * work out adjusted Trendyol prices with a cache and turn temporary product codes into permanent
 * ones. The caller fills each class's public fields before calling its method, so those fields
 * must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Data.SQLite;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        // Hepsiburada ENVANTER (listing) — mağazanın pazaryeri listesini sayfa sayfa çeker.
        private sealed partial class HbEnvanterCekici
        {
            // (ok, gövde, hata) — başarısız / sonu olmadan bitti → ok=false
            internal async Task<Tuple<bool, string, string>> SayfaCek(int off)
            {
                // off is the item offset passed in by the caller, and the page size is fixed at
                // 1000 items per request.
                string url = "https://listing-external.hepsiburada.com/listings/merchantid/" + merchantId +
                             "?offset=" + off + "&limit=" + 1000;
                string sonHata = null;
                // Allows up to four attempts; any break out of the loop falls through to the
                // failure tuple at the end.
                for (int deneme = 1; deneme <= 4; deneme++)
                {
                    try
                    {
                        using (HttpResponseMessage resp = await http.GetAsync(url, iptal).ConfigureAwait(false))
                        {
                            string govde = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            int hb = (int)resp.StatusCode;
                            if (resp.IsSuccessStatusCode) return Tuple.Create(true, govde, (string)null);
                            // A 404 comes back as ok=true with a null body and "404" in the error
                            // slot, so it reads as an empty or last page rather than a failure.
                            if (hb == 404) return Tuple.Create(true, (string)null, "404"); // boş/son sayfa
                            // Only 429 and 5xx replies are retried; any other non-success status
                            // returns a failure at once, without further attempts.
                            if (hb == 429 || hb >= 500)
                            {
                                sonHata = "HTTP " + hb;
                                // On the fourth attempt the loop exits without waiting, and the
                                // break also skips the connection-error log below, so sonHata
                                // keeps the "HTTP nnn" text.
                                if (deneme == 4) break;

                                // The default wait is 20, 40 or 60 seconds for attempts 1 to 3,
                                // and a Retry-After delta replaces it. The result is then clamped
                                // to 5..300 seconds, so a Retry-After of 2 s becomes 5 and one of
                                // 600 s becomes 300.
                                int snCoklu = 20 * deneme;
                                if (resp.Headers.RetryAfter != null && resp.Headers.RetryAfter.Delta.HasValue)
                                    snCoklu = (int)resp.Headers.RetryAfter.Delta.Value.TotalSeconds;
                                snCoklu = Math.Max(5, Math.Min(snCoklu, 300));
                                form.EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Hepsiburada HTTP " + hb + " döndü; " + snCoklu + " sn sonra tekrar denenecek (" + deneme + "/4).");
                                await Task.Delay(snCoklu * 1000, iptal).ConfigureAwait(false);
                                // continue skips the connection-error log and the shorter fixed
                                // wait that follow.
                                continue;
                            }
                            return Tuple.Create(false, (string)null, "Liste alınamadı — HTTP " + hb + ".");
                        }
                    }
                    catch (OperationCanceledException) when (iptal.IsCancellationRequested) { throw; }
                    catch (Exception ex) { sonHata = ex is OperationCanceledException ? "zaman aşımı (90 sn)" : ex.Message; }

                    // Reached only after an exception. Cancellation through iptal is rethrown
                    // above, while any other OperationCanceledException, such as an HttpClient
                    // timeout, is logged as a timeout.
                    form.EsitlemeLog(log, "[HB][ENVANTER][" + magazaAdi + "] Bağlantı hatası: " + sonHata + (deneme < 4 ? " — tekrar denenecek (" + deneme + "/4)." : ""));
                    if (deneme == 4) break;
                    // This wait is in milliseconds (5000 × attempt), unlike the
                    // seconds-based wait for busy replies.
                    await Task.Delay(5000 * deneme, iptal).ConfigureAwait(false);
                }
                // The ?? keeps the message readable even if no error text was recorded.
                return Tuple.Create(false, (string)null, "Liste alınamadı (" + (sonHata ?? "bilinmiyor") + ").");
            }
        }

        /// <summary>
        /// Passes the list of stores to keep to the database cleanup. It returns that call's count
        /// and stores the call's out value in magazaSayisi.
        /// </summary>
        private sealed class BaskaMagazaTemizleKapsami
        {
            public List<string> kalacak;
            public int magazaSayisi;

            internal int Temizle()
            {
                return HepsiburadaEsitlemeDb.BaskaMagazalariTemizle(kalacak, out magazaSayisi);
            }
        }

        /// <summary>
        /// harita and adaylar must be non-null before Ekle is called, while tumu may be null, in
        /// which case no flat list is kept.
        /// </summary>
        private sealed class HbBizimUrunToplayici
        {
            public List<HbBizimUrun> tumu;
            public Dictionary<string, HbBizimUrun> harita;
            public Dictionary<string, List<HbBizimUrun>> adaylar;
            public ICollection<string> envanterSkulari;

            internal void Ekle(HbBizimUrun b)
            {
                // Products with a blank SKU are dropped entirely, even from tumu.
                if (string.IsNullOrWhiteSpace(b.Sku)) return;
                if (tumu != null) tumu.Add(b);
                HbBizimUrun o;
                // The first product with a SKU goes into harita, and each repeat goes into adaylar
                // under that SKU, seeded with the first one. For three products with SKU "A":
                // harita["A"] is the first, and adaylar["A"] is [first, second, third].
                if (harita.TryGetValue(b.Sku, out o))
                {
                    List<HbBizimUrun> liste;
                    if (!adaylar.TryGetValue(b.Sku, out liste)) adaylar[b.Sku] = liste = new List<HbBizimUrun> { o };
                    liste.Add(b);
                }
                else harita[b.Sku] = b;
            }

            // Envanterde olan (ya da envanter bilinmeyen) sku'larda varyantlı aday var mı
            internal bool VaryantliAdayVar(KeyValuePair<string, List<HbBizimUrun>> a) =>
                (envanterSkulari == null || envanterSkulari.Contains(a.Key)) && a.Value.Any(x => x.Varyant);
        }

        /// <summary>
        /// Binds ayar and yeniKodlar so that Uret can be used as a single-argument method over the
        /// static SKU generator.
        /// </summary>
        private sealed class HbSkuUretici
        {
            public HbKodAyari ayar;
            public Dictionary<string, string> yeniKodlar;
            internal string Uret(string k) => Opencart_Pazaryeri_Entegrasyonu.Ana_form.HbSkuUretHizli(k, ayar, yeniKodlar);
        }

        /// <summary>
        /// Captures the form, the check-only flag and the token so that DbeMuDahil can start
        /// TyTumMagazalariEsitleAsync with them later.
        /// </summary>
        private sealed class TyEsitlemeBaslatici
        {
            public Ana_form f;
            public bool sadeceKontrol;
            public System.Threading.CancellationToken ct;
            internal Task DbeMuDahil() => f.TyTumMagazalariEsitleAsync(sadeceKontrol, ct);
        }

        /// <summary>
        /// Computes adjusted Trendyol prices through a shared cache and maps codes to permanent
        /// ones, looking up random codes in a TyGeciciHedefDb.
        /// </summary>
        private sealed class TyFiyatKodKapsami
        {
            public Dictionary<string, decimal?> fiyatOnbellek;
            public Ana_form form;
            public SQLiteConnection conn;
            public string magazaForDb;
            public string tedarikci;
            public KodDegistirAyar kodAyar;
            public bool varyantDegistir;
            public bool rastgele;
            public TyGeciciHedefDb db;
            public bool onKodVar;
            public bool arkaKodVar;

            internal async Task<decimal?> Hesapla(string kategori, string marka, decimal ham)
            {
                // A zero or negative raw price returns null without touching the cache or the
                // database.
                if (ham <= 0m) return null;
                // The invariant culture writes 12.5 as "12.5" on every machine. The \x01 separator
                // stops different parts from joining into the same key, as "ab"+"c" and "a"+"bc"
                // would.
                string anahtar = kategori + "\x01" + marka + "\x01" + ham.ToString(System.Globalization.CultureInfo.InvariantCulture);
                decimal? d;
                if (fiyatOnbellek.TryGetValue(anahtar, out d)) return d;
                // Rules are tried in the order category, brand, ranged type, fixed type. The first
                // non-null result wins, and later lookups are not run.
                decimal? s = await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategori, ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", marka, ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", ham).ConfigureAwait(false);
                fiyatOnbellek[anahtar] = s;   // null dahil önbelleğe
                return s;
            }

            internal string GecicidenKalici(string kod, bool varyant)
            {
                // Without a code setting the code is returned unchanged, and variant codes stay
                // unchanged unless varyantDegistir is set.
                if (kodAyar == null) return kod;
                if (varyant && !varyantDegistir) return kod;
                // In random mode the database's new code is used only if it is a non-blank string;
                // otherwise the original code is kept.
                if (rastgele) return db.YeniKod(kod) is string t && !string.IsNullOrWhiteSpace(t) ? t : kod;
                // With OnKod "X-", ArkaKod "-Y" and kod "123", this gives "X-123-Y"; with only the
                // suffix flag set, it gives "123-Y".
                return (onKodVar || arkaKodVar) ? (onKodVar ? kodAyar.OnKod : "") + kod + (arkaKodVar ? kodAyar.ArkaKod : "") : kod;
            }
        }

        /// <summary>
        /// Same pricing and code mapping as the class above, but random codes come from the
        /// yeniKodlar dictionary instead of a database.
        /// </summary>
        private sealed class TyFiyatKodSozlukKapsami
        {
            public Dictionary<string, decimal?> fiyatOnbellek;
            public Ana_form form;
            public SQLiteConnection conn;
            public string magazaForDb;
            public string tedarikci;
            public KodDegistirAyar kodAyar;
            public bool varyantDegistir;
            public bool rastgele;
            public Dictionary<string, string> yeniKodlar;
            public bool onKodVar;
            public bool arkaKodVar;

            internal async Task<decimal?> Hesapla(string kategori, string marka, decimal ham)
            {
                if (ham <= 0m) return null;
                string anahtar = kategori + "\x01" + marka + "\x01" + ham.ToString(System.Globalization.CultureInfo.InvariantCulture);
                decimal? d;
                if (fiyatOnbellek.TryGetValue(anahtar, out d)) return d;
                decimal? s = await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "kategori", kategori, ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "marka", marka, ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Aralıklı", ham).ConfigureAwait(false)
                          ?? await form.GetAdjustedPriceAsync(conn, "Trendyol", magazaForDb, tedarikci, "tip", "Sabit", ham).ConfigureAwait(false);
                fiyatOnbellek[anahtar] = s;   // null dahil önbelleğe
                return s;
            }

            internal string GecicidenKalici(string kod, bool varyant)
            {
                if (kodAyar == null) return kod;
                if (varyant && !varyantDegistir) return kod;
                // A missing or blank entry in yeniKodlar leaves the code as it was.
                if (rastgele) return yeniKodlar.TryGetValue(kod, out string t) && !string.IsNullOrWhiteSpace(t) ? t : kod;
                return (onKodVar || arkaKodVar) ? (onKodVar ? kodAyar.OnKod : "") + kod + (arkaKodVar ? kodAyar.ArkaKod : "") : kod;
            }
        }

        private sealed partial class ParcaGonderimKapsami
        {
            /// <summary>
            /// Carries the form, endpoint URL, API key and secret, store and supplier names, and a
            /// bad list of objects for a send operation.
            /// </summary>
            public Ana_form form1;
            public string endpointUrl;
            public string apiKey;
            public string apiSecretKey;
            public string magazaAdi;
            public string tedarikci;
            public List<object> bad;
        }
    }
}
