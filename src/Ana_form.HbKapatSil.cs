/*
 * Hepsiburada listings belonging to one supplier are first taken off sale and then deleted, in
 * rounds, until the store's live listing list no longer shows them. HbKapatSilHazirlaAsync builds
 * a plan. It maps every SKU the supplier's products could have on Hepsiburada, fetches the store
 * inventory into the local hb_envanter table, and keeps the fetched rows that match.
 * HbKapatSilCalistirAsync then runs up to five rounds of deactivate and delete requests through
 * HbKapatSilTurAsync. After each round it checks the result either by a full inventory refetch or
 * one listing at a time. The candidate objects are shared and mutated by every step, and the
 * rounds stop early on an authorization error or a stop reason.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Oc = Opencart_Pazaryeri_Entegrasyonu.Services.HbIlanIslem;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Hepsiburada'da bir tedarikçinin ilanlarını satışa kapatma ve silme işlemleri.</summary>
    public partial class Ana_form : Form
    {
        /// <summary>Hepsiburada envanter kayıtlarındaki SKU → bu tedarikçinin hâlâ mağazada olan ilanları (ürün + muhtemel varyantlar).
        /// Varyant kombinasyon SKU'ları "{barkod ya da kök}{hedef ek}"tir. İlk eklenen kayıt korunur.</summary>
        private Dictionary<string, KeyValuePair<HbKapatSilTur, string>> HbKapatSilHaritaKur(string magaza, string tedarikci, int[] sayac)
        {
            // The generated-code table is read only when a random code type is configured;
            // otherwise rastgele stays null and is passed that way to HbSkuUretHizli.
            var kod = HbKodAyariniOku(magaza, tedarikci);
            var rastgele = string.IsNullOrWhiteSpace(kod.RastgeleTip) ? null : HbYeniKodlariOku(magaza, tedarikci);
            var varyantlar = HbVaryantlariOku(tedarikci);
            var harita = new Dictionary<string, KeyValuePair<HbKapatSilTur, string>>(Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaGrupKodu.SkuKarsilastirici);
            // Keys are trimmed and blank keys are dropped. The first entry for a SKU wins, so if a
            // variant SKU and a generated main SKU collide, the one added earlier keeps its type
            // and product code.
            Action<string, HbKapatSilTur, string> Ekle = (sku, tur, kok) =>
            {
                if (String.IsNullOrWhiteSpace(sku)) return;
                sku = sku.Trim();
                if (!harita.ContainsKey(sku))
                    harita[sku] = new KeyValuePair<HbKapatSilTur, string>(tur, kok);
            };
            // Tüm ürünleri SQLite'tan kaynak adıyla çek.
            using (var conn = new SQLiteConnection(HbOpencartBaglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT urun_kodu FROM urun_tablosu WHERE kaynak_adi = @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var urunKodu = rdr["urun_kodu"]?.ToString()?.Trim();
                            if (String.IsNullOrWhiteSpace(urunKodu)) continue;
                            // The counters are optional: index 0 counts products read, 1 counts
                            // products that have variants, and 2 counts their variant
                            // combinations.
                            if (sayac != null) sayac[0]++;
                            List<HbVaryant> kombinler;
                            if (varyantlar.TryGetValue(urunKodu, out kombinler) && kombinler.Count > 0)
                            {
                                if (sayac != null) sayac[1]++;
                                foreach (var v in kombinler)
                                {
                                    if (sayac != null) sayac[2]++;
                                    // A variant with no barcode falls back to the product code. It
                                    // is run through the SKU generator only when VaryantDegistir
                                    // is set; otherwise the raw barcode is the key.
                                    var kombBarkod = string.IsNullOrWhiteSpace(v.Barkod) ? urunKodu : v.Barkod.Trim();
                                    Ekle(kod.VaryantDegistir ? HbSkuUretHizli(kombBarkod, kod, rastgele) : kombBarkod, HbKapatSilTur.Varyant, urunKodu);
                                }
                                // A product with variants also gets its own generated SKU as an
                                // AnaKod entry, added after its variants so a variant claiming the
                                // same SKU takes precedence.
                                Ekle(HbSkuUretHizli(urunKodu, kod, rastgele), HbKapatSilTur.AnaKod, urunKodu);
                            }
                            else
                            {
                                Ekle(HbSkuUretHizli(urunKodu, kod, rastgele), HbKapatSilTur.Varyantsiz, urunKodu);
                            }
                        }
                    }
                }
            }
            return harita;
        }

        /// <summary>Mağaza listelerini çekip bu tedarikçinin ürünlerini filtreleyerek silme/kapatma planını kurar.</summary>
        private async Task<HbKapatSilPlan> HbKapatSilHazirlaAsync(string merchantId, string servisAnahtari, string magazaAdi, string tedarikci)
        {
            var plan = new HbKapatSilPlan
            {
                MerchantId = merchantId,
                ServisAnahtari = servisAnahtari,
                MagazaAdi = magazaAdi,
                Tedarikci = tedarikci,
                Magaza = "[" + magazaAdi + ", " + merchantId + "]",
            };
            // The counter array is filled by HbKapatSilHaritaKur as a side channel and copied into
            // the plan below.
            var sayac = new[] { 0, 0, 0 };
            var harita = HbKapatSilHaritaKur(plan.Magaza, tedarikci, sayac);
            plan.ToplamUrun = sayac[0];
            plan.VaryantliUrun = sayac[1];
            plan.VaryantSayisi = sayac[2];
            // With no products for this supplier, the plan returns with an error before any
            // Hepsiburada request is made.
            if (plan.ToplamUrun == 0)
            {
                plan.Hata = tedarikci + " tedarikçisine ait ürün bulunamadı (ürün listesi boş). Hepsiburada'ya istek gönderilmedi.";
                return plan;
            }
            HbKapatSilLog("[HB][KAPAT-SİL] " + tedarikci + ": " + plan.ToplamUrun + " ürün (" + plan.VaryantliUrun
                + " varyantlı, " + plan.VaryantSayisi + " varyant) → " + harita.Count + " olası Hepsiburada SKU'su.");

            // The cut-off is one second before the fetch, in a fixed-width format. Rows whose
            // son_goruldu string compares at or after it are treated as seen by this fetch in
            // HbKapatSilGorulenler.
            var cekimOncesi = DateTime.Now.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
            var tam = new StrongBox<bool>(false);
            // The fetch reports through the StrongBox whether it read the whole list. A partial
            // list aborts the plan, because a listing missing from it would look already deleted.
            var adet = await HbEnvanteriCekAsync(magazaAdi, merchantId, servisAnahtari, richTextBox1, CancellationToken.None, tam).ConfigureAwait(false);
            if (!tam.Value)
            {
                plan.Hata = "Mağazanın Hepsiburada ilan listesi tam alınamadı (" + adet + " ilan okunabildi). Eksik listeyle işlem yapılmadı; hiçbir ilan kapatılmadı ya da silinmedi. Birkaç dakika sonra yeniden deneyin. Ayrıntı kayıt panelinde.";
                return plan;
            }
            if (adet == 0)
            {
                plan.Hata = "Mağazanın Hepsiburada'da hiç ilanı yok; silinecek bir şey bulunmadı.";
                return plan;
            }
            plan.EnvanterIlan = adet;

            // Only fetched rows whose SKU is in the supplier map become candidates; every other
            // listing in the store is left alone.
            foreach (var g in HbKapatSilGorulenler(plan.Magaza, cekimOncesi).Values)
            {
                KeyValuePair<HbKapatSilTur, string> kayit;
                if (!harita.TryGetValue(g.Sku, out kayit)) continue;
                g.Tur = kayit.Key;
                g.UrunKodu = kayit.Value;
                // IlkSatista keeps the on-sale state from before any request, since Satista is
                // overwritten as rounds proceed.
                g.IlkSatista = g.Satista;
                g.OzelKarakter = Oc.OzelKarakterVar(g.Sku);
                g.Virgul = g.Sku.IndexOf(',') >= 0;
                // A candidate without a Hepsiburada SKU still enters the plan with an error text,
                // but HbKapatSilCalistirAsync filters it out before sending requests.
                if (string.IsNullOrWhiteSpace(g.HbSku))
                    g.SonHata = "Hepsiburada SKU bilgisi yok; işlem yapılamadı.";
                plan.Adaylar.Add(g);
            }
            HbKapatSilLog("[HB][KAPAT-SİL] Envanterde " + adet + " ilan okundu; "
                + plan.Adaylar.Count + " tanesi bu tedarikçinin ürünleriyle eşleşti ("
                + plan.Adaylar.Count(a => a.IlkSatista) + " satışta).");
            return plan;
        }

        /// <summary>Bu mağaza için verilen andan bu yana yerel envanterde görülen SKU'lar (bu liste ≈ Hepsiburada'daki canlı durum).</summary>
        private static Dictionary<string, HbKapatSilAday> HbKapatSilGorulenler(string magaza, string sonra)
        {
            var sonuc = new Dictionary<string, HbKapatSilAday>(Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaGrupKodu.SkuKarsilastirici);
            using (var conn = new SQLiteConnection(Opencart_Pazaryeri_Entegrasyonu.Services.HepsiburadaEsitlemeDb.Baglanti))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT sku, hbsku, satista, kilitli, dondurulmus, askida
FROM hb_envanter WHERE magaza = @m AND son_goruldu >= @t;", conn))
                {
                    cmd.Parameters.AddWithValue("@m", magaza);
                    cmd.Parameters.AddWithValue("@t", sonra);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var sku = rdr["sku"]?.ToString()?.Trim();
                            if (String.IsNullOrWhiteSpace(sku)) continue;
                            // Unlike the supplier map, a later row with the same SKU replaces an
                            // earlier one here.
                            sonuc[sku] = new HbKapatSilAday
                            {
                                Sku = sku,
                                HbSku = rdr["hbsku"]?.ToString()?.Trim(),
                                Satista = HbKapatSilBit(rdr["satista"], true),
                                Kilitli = HbKapatSilBit(rdr["kilitli"], false),
                                Dondurulmus = HbKapatSilBit(rdr["dondurulmus"], false),
                                Askida = HbKapatSilBit(rdr["askida"], false),
                            };
                        }
                    }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Reads a SQLite integer flag: "1" gives true, "0" gives false, and null, DBNull or
        /// non-numeric text such as "x" gives the supplied default.
        /// </summary>
        private static bool HbKapatSilBit(object o, bool varsayilan)
        {
            if (o == null || o == DBNull.Value) return varsayilan;
            int v;
            return int.TryParse(o.ToString(), out v) ? v != 0 : varsayilan;
        }

        /// <summary>
        /// Runs the plan and returns the counters and stop reason. The cancellation source is local
        /// and handed to every step, so a step can cancel all in-flight requests.
        /// </summary>
        private async Task<HbKapatSilDurum> HbKapatSilCalistirAsync(HbKapatSilPlan plan)
        {
            var durum = new HbKapatSilDurum();
            var hiz = new Services.HbIlanIslem.Hiz();
            using (var cts = new CancellationTokenSource())
            using (var http = Oc.IstemciOlustur(plan.MerchantId, plan.ServisAnahtari))
            {
                var ct = cts.Token;
                var kalan = plan.Adaylar.Where(a => !String.IsNullOrWhiteSpace(a.HbSku)).ToList();
                try
                {
                    // Each round works only on the listings still left. Round one always verifies
                    // by a full inventory refetch. Later rounds refetch only while more than
                    // HbKapatSilTekTekAzami listings are undeleted and otherwise query them one by
                    // one; for example, with a limit of 50, 30 remaining listings are checked
                    // singly.
                    for (var tur = 1; tur <= 5 && kalan.Count > 0; tur++)
                    {
                        durum.YapilanTur = tur;
                        await HbKapatSilTurAsync(plan, kalan, http, hiz, durum, cts, tur).ConfigureAwait(false);
                        if (durum.YetkiHatasi != null) break;

                        HbKapatSilLog("[HB][KAPAT-SİL] Tur " + tur + " bitti; Hepsiburada'nın listeyi güncellemesi için " + HbKapatSilBeklemeSn + " sn bekleniyor...");
                        // The delay uses the shared token, so a cancellation during the wait ends
                        // the run through the OperationCanceledException handler.
                        await Task.Delay(HbKapatSilBeklemeSn * 1000, ct).ConfigureAwait(false);
                        if (tur == 1 || kalan.Count(a => !a.Silindi) > HbKapatSilTekTekAzami)
                            await HbKapatSilEnvanterleKontrolAsync(plan, kalan, http, hiz, durum, cts).ConfigureAwait(false);
                        else
                            await HbKapatSilTekTekKontrolAsync(plan, kalan, http, hiz, durum, cts).ConfigureAwait(false);
                        if (durum.YetkiHatasi != null || durum.Durduruldu != null) break;

                        // Satışta olmayan özel karakterli SKU'lar API ile silinemediği için tekrar denenmez;
                        // virgüllü SKU'lardan silme isteği kabul edilmiş olanlar da yeniden gönderilmez.
                        kalan = kalan.Where(a => !a.Silindi && (!a.OzelKarakter || a.Satista) && (!a.Virgul || !a.SonSilme2xx)).ToList();
                        HbKapatSilLog("[HB][KAPAT-SİL] Kontrol: " + kalan.Count + " ilan hâlâ Hepsiburada'da"
                            + (kalan.Count > 0 && tur < 5 ? "; yalnız onlar için tekrar denenecek." : "."));
                    }
                }
                catch (OperationCanceledException)
                {
                    // When an authorization error is already recorded, it stays the reported
                    // reason and Durduruldu is left unset.
                    if (durum.YetkiHatasi == null) durum.Durduruldu = "İşlem yarıda kesildi.";
                }
                catch (Exception ex)
                {
                    durum.Durduruldu = "Beklenmeyen hata: " + ex.Message + " (işlem yarıda kaldı).";
                    HbKapatSilLog("❗ [HB][KAPAT-SİL] " + durum.Durduruldu);
                }
                // Silinen ilanlar yerel envanterden de düşer.
                try { Oc.EnvanterdenCikar(plan.Magaza, plan.Adaylar.Where(a => a.Silindi).Select(a => a.Sku).ToList()); }
                catch (Exception ex) { HbKapatSilLog("[HB][KAPAT-SİL] Yerel envanter güncellenemedi: " + ex.Message); }
            }
            durum.Bitis = DateTime.Now;
            return durum;
        }

        /// <summary>
        /// One round: deactivate listings that are on sale, then delete listings that are off sale.
        /// The order matters, because a successful deactivation sets Satista to false, so the same
        /// listing is picked up by the delete list built afterwards in the same round.
        /// </summary>
        private async Task HbKapatSilTurAsync(HbKapatSilPlan plan, List<HbKapatSilAday> hedef, HttpClient http, Oc.Hiz hiz,
            HbKapatSilDurum durum, CancellationTokenSource cts, int tur)
        {
            var ct = cts.Token;
            var kok = "https://listing-external.hepsiburada.com/listings/merchantid/" + plan.MerchantId;
            var kapatilacak = hedef.Where(a => a.Satista).ToList();
            if (kapatilacak.Count > 0)
            {
                HbKapatSilLog("[HB][KAPAT-SİL] Tur " + tur + ": " + kapatilacak.Count + " ilan satışa kapatılıyor...");
                var biten = 0;
                // Up to 10 requests run at once. Counters are incremented with Interlocked because
                // the lambdas run concurrently.
                await Oc.ParalelAsync(kapatilacak, 10,
                    async a =>
                    {
                        var r = await Oc.IstekAsync(http, hiz, HttpMethod.Post, kok + "/sku/" + Uri.EscapeDataString(a.HbSku) + "/deactivate", ct).ConfigureAwait(false);
                        Interlocked.Increment(ref durum.KapatIstek);
                        // On an authorization failure the item returns without being counted in
                        // the progress counter.
                        if (HbKapatSilYetkiKontrol(r, durum, cts)) return;
                        if (r.Key >= 200 && r.Key < 300) { a.Satista = false; a.SonHata = null; }
                        else if (a.Satista) a.SonHata = "Satışa kapatılamadı — " + Oc.HataOzeti(r);
                        var n = Interlocked.Increment(ref biten);
                        if (n % 250 == 0) HbKapatSilLog("[HB][KAPAT-SİL]   satışa kapatma " + n + "/" + kapatilacak.Count);
                    }, HbKapatSilLog, ct).ConfigureAwait(false);
            }
            var silinecek = hedef.Where(a => !a.Satista).ToList();
            // Off-sale SKUs with special characters get an explanatory error and are excluded from
            // deletion.
            foreach (var sv in silinecek.Where(x => x.OzelKarakter))
                sv.SonHata = "SKU'da özel karakter var (/, ?, # vb.); API ile silinemez — panelden silin.";
            silinecek = silinecek.Where(x => !x.OzelKarakter).ToList();
            if (silinecek.Count > 0)
            {
                HbKapatSilLog("[HB][KAPAT-SİL] Tur " + tur + ": " + silinecek.Count + " ilan siliniyor...");
                var biten = 0;
                await Oc.ParalelAsync(silinecek, 10,
                    async a =>
                    {
                        var r = await Oc.IstekAsync(http, hiz, HttpMethod.Delete, kok + "/sku/" + Uri.EscapeDataString(a.HbSku) + "/merchantsku/" + Uri.EscapeDataString(a.Sku), ct).ConfigureAwait(false);
                        Interlocked.Increment(ref durum.SilIstek);
                        if (HbKapatSilYetkiKontrol(r, durum, cts)) return;
                        // SonSilme2xx records only that the request was accepted; actual removal
                        // is decided by the later inventory check.
                        a.SonSilme2xx = r.Key >= 200 && r.Key < 300;
                        a.SonHata = a.SonSilme2xx
                            ? (a.Virgul ? "Silme isteği kabul edildi; SKU'da virgül olduğu için API ile doğrulanamadı — panelden kontrol edin." : null)
                            : "Silinemedi — " + Oc.HataOzeti(r);
                        var n = Interlocked.Increment(ref biten);
                        if (n % 250 == 0) HbKapatSilLog("[HB][KAPAT-SİL]   silme " + n + "/" + silinecek.Count);
                    }, HbKapatSilLog, ct).ConfigureAwait(false);
            }
        }

        /// <summary>İşlemden sonra envanter listesini yeniden çekip her aday için son durumu tespit eder (toplu).</summary>
        private async Task HbKapatSilEnvanterleKontrolAsync(HbKapatSilPlan plan, List<HbKapatSilAday> kalan, HttpClient http, Oc.Hiz hiz,
            HbKapatSilDurum durum, CancellationTokenSource cts)
        {
            // Refetches until two consecutive complete fetches report the same listing count, for
            // at most four fetches. The first fetch starts at once and later ones wait
            // HbKapatSilOturmaSn. For example, counts of 120, 95 and 95 settle on the third fetch.
            string cekimOncesi = null;
            var onceki = -1;
            var oturdu = false;
            for (var deneme = 1; deneme <= 4 && !oturdu; deneme++)
            {
                if (deneme > 1)
                {
                    HbKapatSilLog("[HB][KAPAT-SİL] Hepsiburada'nın işlemleri oturması için " + HbKapatSilOturmaSn + " sn bekleniyor, liste yeniden çekilecek (" + deneme + "/4)...");
                    await Task.Delay(HbKapatSilOturmaSn * 1000, cts.Token).ConfigureAwait(false);
                }
                else HbKapatSilLog("[HB][KAPAT-SİL] Envanter yeniden çekiliyor (kontrol)...");
                // The cut-off is taken anew for each fetch. After the loop it belongs to the fetch
                // that settled, so only rows that fetch touched count as present.
                cekimOncesi = DateTime.Now.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
                var tam = new StrongBox<bool>(false);
                var adet = await HbEnvanteriCekAsync(plan.MagazaAdi, plan.MerchantId, plan.ServisAnahtari, richTextBox1, cts.Token, tam).ConfigureAwait(false);
                durum.ListeCekim++;
                if (!tam.Value)
                {
                    HbKapatSilLog("[HB][KAPAT-SİL] Kontrol listesi tam alınamadı (" + adet + " okundu).");
                    // An incomplete fetch resets the comparison, so the next complete fetch cannot
                    // settle against a count from before the gap.
                    onceki = -1;
                }
                else if (adet == onceki) oturdu = true;
                else
                {
                    if (onceki >= 0) HbKapatSilLog("[HB][KAPAT-SİL] İlan sayısı değişiyor (" + onceki + " → " + adet + "); Hepsiburada işlemleri hâlâ uyguluyor.");
                    onceki = adet;
                }
            }
            // If the list never settled, single queries are used only when few listings remain.
            // Otherwise a stop reason is set, which also ends the rounds in
            // HbKapatSilCalistirAsync.
            if (!oturdu)
            {
                var bekleyen = kalan.Count(x => !x.Silindi);
                if (bekleyen <= HbKapatSilTekTekAzami)
                {
                    HbKapatSilLog("[HB][KAPAT-SİL] Liste oturmadı; kalan " + bekleyen + " ilan tek tek sorgulanacak.");
                    await HbKapatSilTekTekKontrolAsync(plan, kalan, http, hiz, durum, cts).ConfigureAwait(false);
                }
                else
                {
                    durum.Durduruldu = "Hepsiburada silme/kapatma işlemlerini henüz uyguluyor; liste oturmadı. " + bekleyen
                        + " ilan tek tek sorgulanmadı (Hepsiburada'ya istek seli göndermemek için). Birkaç dakika sonra menüyü yeniden çalıştırın; yeni çalıştırma yalnız kalan ilanlara işlem yapar.";
                    HbKapatSilLog("[HB][KAPAT-SİL] " + durum.Durduruldu);
                }
                return;
            }
            var gorulenler = HbKapatSilGorulenler(plan.Magaza, cekimOncesi);
            foreach (var h in kalan)
            {
                HbKapatSilAday son;
                // A candidate missing from the settled list is counted as deleted and its error is
                // cleared.
                if (!gorulenler.TryGetValue(h.Sku, out son)) { h.Silindi = true; h.SonHata = null; continue; }
                // A blank Hepsiburada SKU in the new row does not overwrite the one already known.
                h.HbSku = string.IsNullOrWhiteSpace(son.HbSku) ? h.HbSku : son.HbSku;
                h.Satista = son.Satista; h.Kilitli = son.Kilitli; h.Dondurulmus = son.Dondurulmus; h.Askida = son.Askida;
                // Comma SKUs keep their earlier message, since their presence here cannot be
                // confirmed through the API.
                if (h.SonSilme2xx && !h.Virgul) h.SonHata = "Silme isteği kabul edildi (2xx) ama ilan Hepsiburada'da hâlâ görünüyor.";
            }
        }
    }

}
