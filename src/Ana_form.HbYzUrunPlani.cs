/*
 * Works out how to correct a product that Hepsiburada's validation rejected, and adds shared
 * helpers for the N11 side. The main method reads the newest local row for the product and stops
 * early for variant products or unmapped categories. It then reads the validation results to find
 * missing attribute fields, faulty image slots and forbidden words in the name. It fills the
 * plan's Ek map with renumbered images, a cleaned name and attribute values taken from saved
 * decisions, colour or size columns, the product name or an AI helper, and records new decisions.
 * The N11 helpers cover a per-appKey lock, logging, variant reads, setup and cleanup of the
 * comparison database, numeric conversions and an ASCII-only case-insensitive compare.
 */
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using OpenAI;
using OpenAI.Chat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using Brushes = System.Drawing.Brushes;
using Color = System.Drawing.Color;
using ColorTranslator = System.Drawing.ColorTranslator;
using CultureInfo = System.Globalization.CultureInfo;
using Cursors = System.Windows.Input.Cursors;
using DataSet = System.Data.DataSet;
using DayOfWeek = System.DayOfWeek;
using DialogResult = System.Windows.Forms.DialogResult;
using FontStyle = System.Drawing.FontStyle;
using Formatting = Newtonsoft.Json.Formatting;
using HttpClient = System.Net.Http.HttpClient;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Task = System.Threading.Tasks.Task;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {

        /// <summary>
        /// The plan's Neden is set at the first blocking case and the plan is returned at once, so
        /// anything already added to Ek and Degisiklikler stays in it. kategoriOnbellek is shared
        /// by the caller across products and is written here, so a category's attribute list is
        /// fetched at most once per dictionary.
        /// </summary>
        private async Task<HbYzPlan> HbYzUrunPlaniAsync(SQLiteConnection conn, HttpClient hb, string magaza, string ted,
            string ana, string sku, Newtonsoft.Json.Linq.JObject hbUrun,
            Dictionary<string, Dictionary<string, HbKategoriOzelligi>> kategoriOnbellek,
            Action<string> yaz)
        {
            var plan = new HbYzPlan { Sku = sku, Tedarikci = ted, AnaKod = ana };

            // Several rows can exist for one code and source, so only the one with the highest
            // rowid is used.
            var urunRows = await HbSatirlariOkuAsync(conn,
                "SELECT urun_adi, aciklama, kategori_yolu, renk, beden, resim_1, resim_2, resim_3, resim_4, resim_5, resim_6, resim_7, resim_8, resim_9, resim_10 FROM urun_tablosu WHERE urun_kodu = @k AND kaynak_adi = @t ORDER BY rowid DESC LIMIT 1",
                new Dictionary<string, object> { ["@k"] = ana, ["@t"] = ted }).ConfigureAwait(false);
            // A row that carries an okuma_hatasi key is handled the same way as no row at all.
            Newtonsoft.Json.Linq.JObject urun = urunRows.Count > 0 ? urunRows[0] as Newtonsoft.Json.Linq.JObject : null;
            if (urun == null || urun["okuma_hatasi"] != null)
            {
                plan.Neden = "PazarApi'de ürün kaydı bulunamadı";
                return plan;
            }

            var varRows = await HbSatirlariOkuAsync(conn,
                "SELECT COUNT(*) AS adet FROM urun_varyantlari WHERE urun_kodu = @k AND kaynak_adi = @t",
                new Dictionary<string, object> { ["@k"] = ana, ["@t"] = ted }).ConfigureAwait(false);
            // If the count is missing or cannot be parsed, TryParse leaves 0, so the product is
            // treated as having no variants.
            int.TryParse(varRows.Count > 0 ? varRows[0]["adet"]?.ToString() : "0", out int varyantAdet);
            if (varyantAdet > 0)
            {
                plan.Neden = "varyantlı ürün: Varyant Eşleştirme ekranından düzeltilmeli";
                return plan;
            }

            // The trimmed category path must equal sizin_kategoriniz exactly for this store and
            // supplier; a missing path becomes an empty string and is looked up like any other
            // value.
            string kategoriYolu = urun["kategori_yolu"]?.ToString()?.Trim() ?? "";
            var katRows = await HbSatirlariOkuAsync(conn,
                "SELECT pazaryeri_kategori_id, pazaryeri_kategorisi FROM kategori_eslestirme WHERE platform = 'Hepsiburada' AND magaza = @m AND tedarikci = @t AND sizin_kategoriniz = @y LIMIT 1",
                new Dictionary<string, object> { ["@m"] = magaza, ["@t"] = ted, ["@y"] = kategoriYolu }).ConfigureAwait(false);
            // The category id is trimmed, and an empty or whitespace id counts the same as having
            // no mapping row.
            string kategoriId = katRows.Count > 0 ? katRows[0]["pazaryeri_kategori_id"]?.ToString()?.Trim() : null;
            string kategoriAdi = katRows.Count > 0 ? katRows[0]["pazaryeri_kategorisi"]?.ToString() : null;
            if (string.IsNullOrWhiteSpace(kategoriId))
            {
                plan.Neden = "kategori eşleştirmesi yok";
                return plan;
            }

            // Ad, ürün adı kurallarından geçirilerek alınır.
            string ad = Services.UrunAdiKelimeKurali.Uygula("Hepsiburada", magaza, ted,
                urun["urun_adi"]?.ToString(), ana) ?? "";
            // temizAd starts equal to ad and only loses forbidden words; comparing the two later
            // decides whether a new name is sent.
            string temizAd = ad;

            // Ürünün hangi özelliğe ihtiyacı olduğu Hepsiburada'nın söylediklerinden bilinir
            var istenenOzellikler = new List<string>();
            var istenenGorseller = new HashSet<int>();
            bool tumGorsellerKusurlu = false;
            // If validationResults is missing or is not an array, the loop does not run and only
            // images and names from earlier steps matter. The first unrecognised attribute stops
            // the whole plan, even if later entries could have been handled.
            foreach (Newtonsoft.Json.Linq.JToken sn in (hbUrun["validationResults"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
            {
                string alan = sn["attributeName"]?.ToString()?.Trim() ?? "";
                string mesaj = sn["message"]?.ToString() ?? "";
                // Entries with an empty name and variantTypeId entries are skipped and never block
                // the plan.
                if (alan.Length == 0 || alan == "variantTypeId") continue;
                if (alan.StartsWith("fields.", StringComparison.Ordinal))
                {
                    // "fields." is seven characters, so an entry named "fields.renk" asks for
                    // attribute "renk"; repeated names are kept only once.
                    string oz = alan.Substring(7);
                    if (!istenenOzellikler.Contains(oz)) istenenOzellikler.Add(oz);
                    continue;
                }
                // An attribute named Image3 points to image slot 3, which matches column resim_3
                // through siraNo below.
                var g = Regex.Match(alan, "^Image(\\d+)$");
                if (g.Success)
                {
                    // "Görsel alanı boş olamaz" tek bir görsele değil bütün görsellere dairdir.
                    if (mesaj.IndexOf("boş", StringComparison.OrdinalIgnoreCase) >= 0) tumGorsellerKusurlu = true;
                    else istenenGorseller.Add(int.Parse(g.Groups[1].Value, CultureInfo.InvariantCulture));
                    continue;
                }
                if (alan == "UrunAdi")
                {
                    // Mesaj şöyle başlar: "... ifadelerini içeremez, Kelime(ler): Entegre, Tornavida."
                    int kn = mesaj.IndexOf("Kelime(ler):", StringComparison.OrdinalIgnoreCase);
                    // Without the "Kelime(ler):" marker the forbidden words cannot be read, so the
                    // plan stops with the message cut to 120 characters.
                    if (kn < 0) { plan.Neden = "ürün adı reddedildi: " + TrimForLog(mesaj, 120); return plan; }
                    // Kelimeler virgülle ayrılmış gelir; her biri addan ayrı ayrı çıkarılır.
                    string[] yasakli = mesaj.Substring(kn + "Kelime(ler):".Length).Trim().TrimEnd('.').Split(new char[] { ',' });
                    foreach (string yh in yasakli)
                    {
                        string y = yh.Trim();
                        if (y.Length == 0) continue;
                        // The lookarounds match a word only where no letter or digit sits on
                        // either side, so "Entegre" is removed from "X Entegre Set" but not from
                        // "Entegreli". Each match becomes a space, and the extra spaces are
                        // collapsed afterwards.
                        temizAd = Regex.Replace(temizAd,
                            "(?<![\\p{L}\\p{N}])" + Regex.Escape(y) + "(?![\\p{L}\\p{N}])",
                            " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        // Türkçe küçük/büyük harf biçimleri de ayrıca aranır.
                        temizAd = Regex.Replace(temizAd,
                            "(?<![\\p{L}\\p{N}])" + Regex.Escape(y.ToLower(_tr)) + "(?![\\p{L}\\p{N}])",
                            " ", RegexOptions.CultureInvariant);
                        // The upper-case form of the word is also removed, using the same
                        // _tr-based conversion as the lower-case pass above.
                        temizAd = Regex.Replace(temizAd,
                            "(?<![\\p{L}\\p{N}])" + Regex.Escape(y.ToUpper(_tr)) + "(?![\\p{L}\\p{N}])",
                            " ", RegexOptions.CultureInvariant);
                    }
                    // Kelime çıkınca kalan çoklu boşluklar tekleştirilir.
                    temizAd = Regex.Replace(temizAd, "\\s{2,}", " ").Trim();
                    continue;
                }
                // Any other attribute name cannot be corrected here, so the plan stops and names
                // the field along with up to 80 characters of its message.
                plan.Neden = "bilinmeyen alan: " + alan + " (" + TrimForLog(mesaj, 80) + ")";
                return plan;
            }

            var gorseller = new List<string>();
            var siraNo = new List<int>();
            // Only resim_1 to resim_10 are read. siraNo keeps each URL's original column number,
            // so when resim_1 is empty and resim_2 is set, gorseller[0] belongs to slot 2 and
            // matches an Image2 message.
            for (int i = 1; i <= 10; i++)
            {
                string kolon = "resim_" + i.ToString();
                if (!urun.ContainsKey(kolon)) continue;
                string url = urun[kolon]?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(url)) continue;
                gorseller.Add(url);
                siraNo.Add(i);
            }
            // A "cannot be empty" image message is useless to resend when the product has no image
            // URLs at all.
            if (tumGorsellerKusurlu && gorseller.Count == 0)
            {
                plan.Neden = "ürünün hiç görseli yok";
                return plan;
            }

            // Hepsiburada'nın kusurlu bulduğu görseller atlanır, kalanlar baştan sıralanır.
            if (istenenGorseller.Count > 0 || tumGorsellerKusurlu)
            {
                var kalanlar = new List<string>();
                // Flagged slots are dropped and the rest move to the front. With images in slots
                // 1, 2 and 3 and Image2 flagged, kalanlar holds slots 1 and 3, which are sent as
                // Image1 and Image2.
                for (int i = 0; i < gorseller.Count; i++)
                    if (!istenenGorseller.Contains(siraNo[i])) kalanlar.Add(gorseller[i]);
                if (kalanlar.Count == 0)
                {
                    plan.Neden = "ürünün bütün görselleri Hepsiburada'ca kusurlu bulundu";
                    return plan;
                }
                for (int i = 1; i <= 10; i++)
                    plan.Ek["Image" + i.ToString()] = i <= kalanlar.Count ? kalanlar[i - 1] : null;
                plan.Degisiklikler.Add("kusurlu görsel atlandı (" + istenenGorseller.Count + ")");
            }

            // Ad değiştiyse gönderilir.
            if (!string.Equals(temizAd, ad, StringComparison.Ordinal))
            {
                // Removing the words can leave almost nothing, so a cleaned name shorter than
                // three characters stops the plan.
                if (temizAd.Length < 3)
                {
                    plan.Neden = "yasaklı kelime çıkınca ürün adı boş kalıyor";
                    return plan;
                }
                plan.Ek["UrunAdi"] = temizAd;
                plan.Degisiklikler.Add("ad: yasaklı kelime çıkarıldı");
            }

            if (istenenOzellikler.Count > 0)
            {
                // Whatever the fetch returns is cached under the category id, including an empty
                // dictionary after three failed tries.
                if (!kategoriOnbellek.TryGetValue(kategoriId, out var ozellikler))
                {
                    ozellikler = await HbKategoriOzellikleriAsync(hb, kategoriId).ConfigureAwait(false);
                    kategoriOnbellek[kategoriId] = ozellikler;
                }

                var cozulemeyen = new List<HbKategoriOzelligi>();
                foreach (string oz in istenenOzellikler)
                {
                    // A requested field that is not in the category's attribute list cannot be
                    // filled, so the plan stops.
                    if (!ozellikler.TryGetValue(oz, out var bilgi))
                    {
                        plan.Neden = "Hepsiburada kategori özelliği bulunamadı: " + oz;
                        return plan;
                    }
                    // Enum values are fetched only when first needed and stored on the attribute
                    // object held in the shared cache, so later products in the same category
                    // reuse them.
                    if (bilgi.Tip == "enum" && bilgi.Degerler == null)
                        bilgi.Degerler = await HbOzellikDegerleriAsync(hb, kategoriId, bilgi.Id).ConfigureAwait(false);

                    // Renk/beden ürün verisinde var; önce onlarla, olmazsa adla denenir
                    string deger = null;
                    string kaynak = null;

                    // Daha önce kaydedilmiş karar önce denenir
                    string kayitli = await HbYzKararOkuAsync(conn, ted, ana, kategoriId, oz).ConfigureAwait(false);
                    if (kayitli != null)
                    {
                        // A saved value is checked again against the current value list; if it no
                        // longer matches, deger stays null and the later sources are tried.
                        deger = HbDegerEslestir(bilgi, kayitli);
                        kaynak = "kayıtlı karar";
                    }
                    if (deger == null)
                    {
                        // The attribute's display name chooses the column: a name containing
                        // "renk" reads the renk column, a name containing "beden" reads the beden
                        // column, and any other name skips this step.
                        string ham = bilgi.Ad.IndexOf("renk", StringComparison.OrdinalIgnoreCase) >= 0 ? urun["renk"]?.ToString() :
                                     bilgi.Ad.IndexOf("beden", StringComparison.OrdinalIgnoreCase) >= 0 ? urun["beden"]?.ToString() : null;
                        if (!string.IsNullOrWhiteSpace(ham))
                        {
                            deger = HbDegerEslestir(bilgi, ham.Trim());
                            kaynak = "kaynak sütun";
                        }
                    }
                    if (deger == null && bilgi.Degerler != null && bilgi.Degerler.Count > 0)
                    {
                        // The search uses ad, the name after the naming rules but before forbidden
                        // words are removed, and it runs only when the attribute has a value list.
                        deger = HbAddanDeger(bilgi.Degerler, ad);
                        if (deger != null) kaynak = "ürün adı";
                    }

                    if (deger != null)
                    {
                        plan.Ek[oz] = deger;
                        plan.Degisiklikler.Add(bilgi.Ad + " = " + deger + " (" + kaynak + ")");
                        // Kayıtlı karardan gelmeyen değer sonraki turlar için saklanır
                        if (kaynak != "kayıtlı karar")
                            await HbYzKararYazAsync(conn, ted, ana, kategoriId, oz, deger, kaynak).ConfigureAwait(false);
                    }
                    else cozulemeyen.Add(bilgi);
                }

                // Çözülemeyen alanlar yapay zekâya sorulur; yanıt kategori değerleriyle eşleştirilir.
                if (cozulemeyen.Count > 0)
                {
                    // Every unresolved attribute goes into a single AI request, with its id as the
                    // field name, its display name as the title and its value list (which may be
                    // null) as the options.
                    var istek = cozulemeyen.Select(b => new Services.AmazonAiDoldurucu.AlanIstek
                    {
                        Ad = b.Id, Baslik = b.Ad, Secenekler = b.Degerler
                    }).ToList();
                    // The request is keyed by supplier and product code, and every progress
                    // message is passed to yaz with the SKU in front. CancellationToken.None means
                    // the call cannot be cancelled from here.
                    var cevap = await Services.HbAiDoldurucu.OnerAlAsync(ted + "|" + ana, ad, kategoriAdi,
                        urun["aciklama"]?.ToString(), istek, m => yaz(sku + ": " + m), CancellationToken.None).ConfigureAwait(false);
                    plan.Degisiklikler.Add("yapay zekâya soruldu");

                    foreach (var bilgi in cozulemeyen)
                    {
                        // An answer that is missing or does not match the allowed values stops the
                        // plan at that attribute; values already added for earlier attributes stay
                        // in Ek.
                        string ham = cevap.TryGetValue(bilgi.Id, out string h) ? h : null;
                        string deger = ham != null ? HbDegerEslestir(bilgi, ham) : null;
                        if (deger == null)
                        {
                            plan.Neden = "yapay zekâ uygun değer veremedi: " + bilgi.Ad;
                            return plan;
                        }
                        plan.Ek[bilgi.Id] = deger;
                        plan.Degisiklikler.Add(bilgi.Ad + " = " + deger + " (yapay zekâ)");
                        // AI values are saved too, so the next run takes them from the
                        // saved-decision step and does not ask the AI again.
                        await HbYzKararYazAsync(conn, ted, ana, kategoriId, bilgi.Id, deger, "yapay zekâ").ConfigureAwait(false);
                    }
                }
            }

            return plan;
        }



        /// <summary>
        /// Returns the category's own spelling of a value, or null when it cannot be matched. With
        /// the list ["Kırmızı "] and input "kırmızı", the exact ordinal pass fails and the
        /// lower-case pass matches, so "Kırmızı " is returned with its trailing space kept.
        /// </summary>
        private static string HbDegerEslestir(HbKategoriOzelligi bilgi, string ham)
        {
            string h = (ham ?? "").Trim();
            if (h.Length == 0) return null;

            // Değer listesi olmayan alanda, enum değilse verilen değer olduğu gibi geçer.
            if (bilgi.Degerler == null || bilgi.Degerler.Count == 0)
                return bilgi.Tip == "enum" ? null : h;

            // Önce birebir, sonra büyük/küçük harf duyarsız eşleşme aranır.
            foreach (string d in bilgi.Degerler)
                if (string.Equals(d.Trim(), h, StringComparison.Ordinal)) return d;
            string hLow = h.ToLower(_tr);
            foreach (string d in bilgi.Degerler)
                if (d.Trim().ToLower(_tr) == hLow) return d;
            return null;
        }


        /// <summary>
        /// Finds the single category value that appears as a whole word in the product name,
        /// ignoring case. Values shorter than three characters are skipped so that short codes do
        /// not match stray letters, and an empty name gives null.
        /// </summary>
        private static string HbAddanDeger(List<string> degerler, string ad)
        {
            string adLow = (ad ?? "").ToLower(_tr);
            if (adLow.Length == 0) return null;
            var bulunan = new List<string>();
            foreach (string d in degerler)
            {
                string dl = (d ?? "").Trim().ToLower(_tr);
                if (dl.Length < 3) continue;
                if (Regex.IsMatch(adLow, "(?<![\\p{L}\\p{N}])" + Regex.Escape(dl) + "(?![\\p{L}\\p{N}])"))
                    bulunan.Add(d);
            }
            if (bulunan.Count == 0) return null;
            // Örtüşenlerde daha uzun bir değerin içinde kalanlar elenir; tek değer kalırsa o alınır
            var enUzun = bulunan.Where(d => !bulunan.Any(x => x != d && x.Length > d.Length && x.ToLower(_tr).Contains(d.Trim().ToLower(_tr)))).Distinct(StringComparer.Ordinal).ToList();
            // More than one remaining value is treated as ambiguous, and null is returned so the
            // attribute goes to the AI step.
            return enUzun.Count == 1 ? enUzun[0] : null;
        }


        /// <summary>
        /// Kategorinin özellik listesi; baseAttributes, attributes ve variantAttributes birleştirilir.
        /// </summary>
        private async Task<Dictionary<string, HbKategoriOzelligi>> HbKategoriOzellikleriAsync(HttpClient hb, string kategoriId)
        {
            // Keys are compared ordinally. An id that appears in more than one group keeps its
            // first entry, with groups read in the order base, attributes, variant.
            var sonuc = new Dictionary<string, HbKategoriOzelligi>(StringComparer.Ordinal);
            string url = "https://mpop.hepsiburada.com/product/api/categories/" + Uri.EscapeDataString(kategoriId) + "/attributes";
            // Makes up to three tries, waiting 3 seconds after a failed status or an exception. If
            // all three fail, an empty dictionary is returned.
            for (int deneme = 0; deneme < 3; deneme++)
            {
                try
                {
                    using (HttpResponseMessage yanit = await hb.GetAsync(url).ConfigureAwait(false))
                    {
                        string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!yanit.IsSuccessStatusCode) { await Task.Delay(3000).ConfigureAwait(false); continue; }
                        // If the body has no "data" object, v is null, every group reads as empty
                        // and an empty result is returned without another try; a body that is not
                        // a JSON object throws and leads to a retry.
                        JObject v = JObject.Parse(govde)["data"] as JObject;
                        foreach (string fazBasliği in new[] { "baseAttributes", "attributes", "variantAttributes" })
                        {
                            foreach (JToken a in (v?[fazBasliği]) as JArray ?? new JArray())
                            {
                                string id = a["id"]?.ToString();
                                if (string.IsNullOrWhiteSpace(id) || sonuc.ContainsKey(id)) continue;
                                sonuc[id] = new HbKategoriOzelligi
                                {
                                    Id = id,
                                    Ad = a["name"]?.ToString() ?? id,
                                    Tip = a["type"]?.ToString() ?? ""
                                };
                            }
                        }
                        return sonuc;
                    }
                }
                catch { await Task.Delay(3000).ConfigureAwait(false); }
            }
            return sonuc;
        }


        /// <summary>
        /// Collects an attribute's allowed values page by page at 1000 per page for at most 50
        /// pages, so no more than 50000 values are read.
        /// </summary>
        private async Task<List<string>> HbOzellikDegerleriAsync(HttpClient hb, string kategoriId, string ozellikId)
        {
            var sonuc = new List<string>();
            for (int sayfa = 0; sayfa < 50; sayfa++)
            {
                string url = "https://mpop.hepsiburada.com/product/api/categories/" + Uri.EscapeDataString(kategoriId) +
                             "/attribute/" + Uri.EscapeDataString(ozellikId) + "/values?page=" + sayfa.ToString() + "&size=1000";
                JArray dizi = null;
                // Each page gets up to three tries. If all fail, dizi stays null and paging stops,
                // and the values from earlier pages are still returned.
                for (int deneme = 0; deneme < 3 && dizi == null; deneme++)
                {
                    try
                    {
                        using (HttpResponseMessage yanit = await hb.GetAsync(url).ConfigureAwait(false))
                        {
                            string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!yanit.IsSuccessStatusCode) { await Task.Delay(3000).ConfigureAwait(false); continue; }
                            JToken kok = JToken.Parse(govde);
                            // The body may be a bare array or an object with a "data" array; any
                            // other shape becomes an empty array, which ends paging.
                            dizi = kok as JArray ?? (kok as JObject)?["data"] as JArray ?? new JArray();
                        }
                    }
                    catch { await Task.Delay(3000).ConfigureAwait(false); }
                }
                if (dizi == null || dizi.Count == 0) break;
                foreach (JToken d in dizi)
                {
                    string ad = d["value"]?.ToString();
                    // Blank values and repeats are skipped, and the first-seen order is kept.
                    if (!string.IsNullOrWhiteSpace(ad) && !sonuc.Contains(ad)) sonuc.Add(ad);
                }
                // A page with fewer than 1000 entries is taken as the last page.
                if (dizi.Count < 1000) break;
            }
            return sonuc;
        }

        // =====================================================================
        // ORTAK
        // =====================================================================

        /// <summary>
        /// Aynı N11 mağazasına (appKey) giden gönderimleri sıraya sokan kilit.
        /// </summary>
        private static SemaphoreSlim N11SaticiKilidi(string appKey)
        {
            // A null key becomes an empty string and keys are trimmed, so " abc" and "abc" share
            // one semaphore. Each semaphore allows one holder at a time, and callers must release
            // what they acquire.
            return _n11SaticiKilitleri.GetOrAdd((appKey ?? "").Trim(), _ => new SemaphoreSlim(1, 1));
        }

        private void N11KLog(string satir)
        {
            // A newline is added so each call appears on its own line in richTextBox1.
            UIThreadHelper.AppendTextSafe(richTextBox1, satir + "\n");
        }

        private static SQLiteCommand KVaryantKomutu(SQLiteConnection conn, string tedarikci)
        {
            // The source parameter is bound once here. @urunKodu is added without a value so that
            // KVaryantlariOku can set it for each product and reuse one command for many reads.
            var cmd = new SQLiteCommand(@"
        SELECT varyant_barkod, varyant_stok, varyant_fiyat
        FROM urun_varyantlari
        WHERE kaynak_adi = @kaynak AND urun_kodu = @urunKodu
    ", conn);
            cmd.Parameters.Add("@kaynak", System.Data.DbType.String).Value = tedarikci;
            cmd.Parameters.Add("@urunKodu", System.Data.DbType.String);
            return cmd;
        }

        private static List<(string Barkod, int Stok, string Fiyat)> KVaryantlariOku(SQLiteCommand cmd, string urunKodu)
        {
            var liste = new List<(string Barkod, int Stok, string Fiyat)>();
            // Resetting the product code on each call lets the same command run again. The caller
            // owns the command and disposes of it.
            cmd.Parameters["@urunKodu"].Value = urunKodu;
            using (SQLiteDataReader rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    string barkod = rd["varyant_barkod"]?.ToString() ?? "";
                    int stok = 0;
                    // A stock value that is missing or cannot be parsed is read as 0.
                    int.TryParse(rd["varyant_stok"]?.ToString(), out stok);
                    string fiyat = rd["varyant_fiyat"]?.ToString() ?? "";
                    // Rows with an empty barcode are left out, so the list may be shorter than the
                    // number of table rows.
                    if (!string.IsNullOrEmpty(barkod))
                        liste.Add((barkod, stok, fiyat));
                }
            }
            return liste;
        }

        /// <summary>
        /// Prepares the comparison database: it turns on full auto-vacuum and creates the three
        /// tables and their indexes if they are missing.
        /// </summary>
        private static void N11KarsilastirmaDbHazirla()
        {
            using (var conn = new SQLiteConnection(N11KarsilastirmaDb))
            {
                conn.Open();
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA auto_vacuum;";
                    // auto_vacuum reports 1 for FULL. On an existing database, SQLite applies a
                    // new auto_vacuum mode only after a VACUUM, which is why both commands run
                    // together.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) != 1)
                    {
                        try
                        {
                            // Errors from switching the mode are ignored, so table creation below
                            // still runs.
                            cmd.CommandText = "PRAGMA auto_vacuum = FULL;";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "VACUUM;";
                            cmd.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                    // n11_ilan has one row per store and stock code, compared without case.
                    // n11_hedef has no primary key, so the same stock code can appear more than
                    // once, and n11_fark is indexed only by store.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS n11_ilan (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL COLLATE NOCASE,
    grup_kodu TEXT,
    adet      INTEGER,
    satis     REAL,
    liste     REAL,
    PRIMARY KEY (magaza, stok_kodu)
);
CREATE TABLE IF NOT EXISTS n11_hedef (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL COLLATE NOCASE,
    tedarikci TEXT,
    urun_kodu TEXT,
    varyant   INTEGER,
    ana_kod   TEXT,
    stok      INTEGER,
    satis     REAL,
    liste     REAL
);
CREATE INDEX IF NOT EXISTS ix_n11_hedef ON n11_hedef (magaza, stok_kodu);
CREATE TABLE IF NOT EXISTS n11_fark (
    magaza    TEXT NOT NULL,
    stok_kodu TEXT NOT NULL,
    adet      INTEGER,
    satis     REAL,
    liste     REAL
);
CREATE INDEX IF NOT EXISTS ix_n11_fark ON n11_fark (magaza);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The three deletes for one store run in one transaction. If any of them throws, Commit is
        /// never reached and disposing the transaction rolls back all three.
        /// </summary>
        private static void N11KarsilastirmaTemizle(string magaza)
        {
            using (var conn = new SQLiteConnection(N11KarsilastirmaDb))
            {
                conn.Open();
                using (SQLiteTransaction tx = conn.BeginTransaction())
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.CommandText = "DELETE FROM n11_ilan WHERE magaza = @m;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM n11_hedef WHERE magaza = @m;";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM n11_fark WHERE magaza = @m;";
                    cmd.ExecuteNonQuery();
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Reads a decimal from JSON, or returns null for a missing token or JSON null. If direct
        /// conversion fails, the text is parsed with the invariant culture and NumberStyles.Any, so
        /// "1,234.50" gives 1234.50 and unreadable text gives null.
        /// </summary>
        private static decimal? N11KOndalik(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            try
            {
                return t.Value<decimal>();
            }
            catch
            {
                return decimal.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)
                    ? d : (decimal?)null;
            }
        }

        /// <summary>
        /// Same pattern as N11KOndalik for integers. With NumberStyles.Integer, the text "42"
        /// parses but "4.2" gives null.
        /// </summary>
        private static int? N11KTamsayi(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            try
            {
                return t.Value<int>();
            }
            catch
            {
                return int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                    ? n : (int?)null;
            }
        }

        /// <summary>
        /// A null amount is written as DBNull. Other amounts are stored as double to fit the REAL
        /// columns, which can add tiny binary errors.
        /// </summary>
        private static object N11KDb(decimal? d)
        {
            if (!d.HasValue) return DBNull.Value;
            return (double)d.Value;
        }

        private static decimal? N11KDbOku(object o)
        {
            if (o == null || o == DBNull.Value) return null;
            // Values read back are rounded to two places away from zero, which removes the double
            // error; a stored 19.989999999 comes back as 19.99.
            return Math.Round(Convert.ToDecimal(o, CultureInfo.InvariantCulture), 2, MidpointRounding.AwayFromZero);
        }

        private static decimal N11KYuvarla(decimal d)
        {
            // Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
            return Math.Round(d, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// SQLite NOCASE gibi yalnız ASCII harflerde büyük/küçük harf ayrımı yapmadan karşılaştırır.
        /// </summary>
        private static bool N11KNocaseEsit(string a, string b)
        {
            // Two nulls are equal, and one null against a string is not. Strings of different
            // lengths cannot be equal.
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                char x = a[i];
                char y = b[i];
                // Only a–z are shifted by 32 to their upper-case form, so "ab-1" equals "AB-1"
                // while "ç" and "Ç" stay different, just as in SQLite's NOCASE.
                if (x >= 'a' && x <= 'z') x = (char)(x - 32);
                if (y >= 'a' && y <= 'z') y = (char)(y - 32);
                if (x != y) return false;
            }
            return true;
        }
    }
}
