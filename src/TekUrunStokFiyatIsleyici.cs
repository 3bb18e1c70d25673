/*
 * Compares one product's stock and price with a single marketplace and pushes only the fields that
 * differ. CalistirAsync first runs the platform's automatic update as a dry run through a
 * TekUrunKancasi to collect our computed values and the reasons per code. It joins these with
 * supplier rows from the local SQLite database, reads the marketplace's current values and marks
 * each code and field to send. A second, sending hook then writes only those keys, and the method
 * polls the platform's result query on a fixed ladder of waits, re-reading values to confirm. The
 * platform object carries shared state: AnaKodlar is refilled here, and YanitlariIsle receives the
 * sending hook before any result polling.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public static class TekUrunStokFiyatIsleyici
    {
        /// <summary>
        /// WAL journal mode and BusyTimeout=15000 let a query wait up to 15 seconds on a lock held
        /// by another connection instead of failing at once.
        /// </summary>
        const string OpenCartConnStr = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000;";

        /// <summary>
        /// Matches the exact, case-sensitive display name; any other name returns null, so callers
        /// must check the result before use.
        /// </summary>
        public static SfPlatform Olustur(string platform)
        {
            switch (platform)
            {
                case "Pazarama":    return new SfPazarama();
                case "ÇiçekSepeti": return new SfCiceksepeti();
                case "İdefix":      return new SfIdefix();
                case "N11":         return new SfN11();
                case "Amazon":      return new SfAmazon();
                case "Ptt Avm":     return new SfPtt();
                default:            return null;
            }
        }

        /// <summary>
        /// Two decimals with midpoint away from zero, e.g. 10.005 becomes 10.01 where banker's
        /// rounding would give 10.00; all price comparisons go through this so sub-kuruş noise
        /// never counts as a difference.
        /// </summary>
        static decimal Yuvarla(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Silently skips a null or disposed box so logging can never throw after the form is
        /// closed; each call adds exactly one line.
        /// </summary>
        static void Yaz(RichTextBox log, string satir)
        {
            if (log == null || log.IsDisposed) return;
            UIThreadHelper.AppendTextSafe(log, satir + "\n");
        }

        /// <summary>
        /// Sira orders output rows: 0 for the main product, 1, 2, ... for kept variants in rowid
        /// order; Stok and Fiyat stay raw database text, null when the column is NULL.
        /// </summary>
        sealed class KaynakDeger
        {
            public int Sira;
            public string Stok;
            public string Fiyat;
        }

        // Tedarikçi veritabanındaki stok/fiyat: önce asıl ürün satırı (urun_tablosu), sonra varyantlar
        // (urun_varyantlari); aynı barkod daha önce eklendiyse varyant satırı atlanır. Anahtar barkoddur.
        static async Task<Dictionary<string, KaynakDeger>> KaynakDegerleriAsync(string tedarikci, string urunKodu)
        {
            // Case-insensitive keys so supplier barcodes match the codes produced by the dry run
            // regardless of letter case.
            var sonuc = new Dictionary<string, KaynakDeger>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection(OpenCartConnStr))
            {
                await conn.OpenAsync().ConfigureAwait(false);

                // With duplicate rows for the same supplier and code, ORDER BY rowid LIMIT 1 makes
                // the earliest inserted row win.
                const string s1 = "SELECT stok, fiyat FROM urun_tablosu WHERE kaynak_adi=@t AND urun_kodu=@u ORDER BY rowid LIMIT 1;";
                using (var cmd = new SQLiteCommand(s1, conn))
                {
                    // Null arguments are sent as empty strings rather than NULL parameters.
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? "");
                    // The main product is keyed by the product code itself, with Sira 0 so it
                    // sorts first.
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        if (await rdr.ReadAsync().ConfigureAwait(false))
                            sonuc[urunKodu] = new KaynakDeger
                            {
                                Sira = 0,
                                Stok  = rdr["stok"]  == DBNull.Value ? null : rdr["stok"].ToString(),
                                Fiyat = rdr["fiyat"] == DBNull.Value ? null : rdr["fiyat"].ToString()
                            };
                }

                const string s2 = "SELECT varyant_barkod, varyant_stok, varyant_fiyat FROM urun_varyantlari WHERE kaynak_adi=@t AND urun_kodu=@u ORDER BY rowid;";
                using (var cmd = new SQLiteCommand(s2, conn))
                {
                    cmd.Parameters.AddWithValue("@t", tedarikci ?? "");
                    cmd.Parameters.AddWithValue("@u", urunKodu ?? "");
                    // sira is only incremented for variants that are kept, so numbering stays
                    // dense after the main product even when rows are skipped.
                    int sira = 1;
                    using (var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                        while (await rdr.ReadAsync().ConfigureAwait(false))
                        {
                            // Barcodes are trimmed; an empty barcode, or one equal to the main
                            // code or an earlier variant, is skipped, so the first occurrence
                            // wins.
                            string b = rdr["varyant_barkod"] == DBNull.Value ? "" : rdr["varyant_barkod"].ToString().Trim();
                            if (b.Length == 0 || sonuc.ContainsKey(b)) continue;
                            sonuc[b] = new KaynakDeger
                            {
                                Sira  = sira++,
                                Stok  = rdr["varyant_stok"]  == DBNull.Value ? null : rdr["varyant_stok"].ToString(),
                                Fiyat = rdr["varyant_fiyat"] == DBNull.Value ? null : rdr["varyant_fiyat"].ToString()
                            };
                        }
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Reads the reason the hook recorded under the combined key for this code and field;
        /// returns null when the hook recorded none.
        /// </summary>
        static string NedenAl(TekUrunKancasi k, string kaynakKod, string alan)
        {
            string n;
            return k.Nedenler.TryGetValue(TekUrunKancasi.Anahtar(kaynakKod, alan), out n) ? n : null;
        }

        /// <summary>
        /// A missing value on either side, or an unfound listing, counts as different, so stock is
        /// then eligible to send.
        /// </summary>
        static bool StokAyni(Ana_form.SfSatir s) =>
            s.BizStok.HasValue && s.PyBulundu && s.PyStok.HasValue && s.PyStok.Value == s.BizStok.Value;

        /// <summary>
        /// Sale prices must match after rounding; list prices are compared only when both sides
        /// have one, e.g. ours 99.995 and theirs 100.00 both round to 100.00 and count as equal.
        /// </summary>
        static bool FiyatAyni(Ana_form.SfSatir s) =>
            s.BizFiyat.HasValue && s.PyBulundu && s.PyFiyat.HasValue &&
            Yuvarla(s.PyFiyat.Value) == Yuvarla(s.BizFiyat.Value) &&
            (!s.BizListe.HasValue || !s.PyListe.HasValue || Yuvarla(s.PyListe.Value) == Yuvarla(s.BizListe.Value));

        // Okunan değeri satıra yazar. null (okunamadı) iki farklı anlam taşır:
        // pazaryerinde ilan yok (bulundu=false) ya da okuma yapılamadı (okundu=false).
        static void PyUygula(Ana_form.SfSatir s, SfPyDeger d, string okumaHatasi, string kaynakEtiketi)
        {
            // A null value means the code was missing from the read result or the whole read
            // failed; okumaHatasi explains the latter. PyStok, PyFiyat and PyListe keep whatever
            // they held before in both failure branches.
            if (d == null)
            {
                s.PyBulundu = false;
                s.PyKaynak = "okunamadı" + (string.IsNullOrWhiteSpace(okumaHatasi) ? "" : ": " + okumaHatasi);
                return;
            }
            if (!d.Okundu)
            {
                s.PyBulundu = false;
                s.PyKaynak = "okunamadı" + (string.IsNullOrWhiteSpace(d.Hata) ? "" : ": " + d.Hata);
                return;
            }
            // When the read succeeded but no listing exists, the values are cleared and the label
            // says so instead of using kaynakEtiketi.
            s.PyBulundu = d.Bulundu;
            s.PyStok    = d.Bulundu ? d.Stok  : (int?)null;
            s.PyFiyat   = d.Bulundu ? d.Fiyat : (decimal?)null;
            s.PyListe   = d.Bulundu ? d.Liste : (decimal?)null;
            s.PyDurum   = d.Durum;
            s.PyKaynak  = d.Bulundu ? kaynakEtiketi : "pazaryerinde bu kodla ürün bulunamadı";
        }

        /// <summary>
        /// stok and fiyat choose the fields to compare and send; ct cancels reads and waits.
        /// Failures before sending return early with only Hata set and no rows.
        /// </summary>
        public static async Task<Ana_form.SfSonuc> CalistirAsync(
            SfPlatform p, bool stok, bool fiyat,
            RichTextBox log, IProgress<string> ilerleme, CancellationToken ct)
        {
            var sonuc = new Ana_form.SfSonuc();

            // Gate on the supplier: nothing is computed or sent for a supplier this store is not
            // set to work with.
            if (!await p.TedarikciEkliMiAsync().ConfigureAwait(false))
            {
                sonuc.Hata = "'" + p.Tedarikci + "' bu mağazanın çalışılacak tedarikçileri arasında yok; stok/fiyat gönderilmez.";
                return sonuc;
            }

            // 1) Bizdeki değeri bulmak için otomatik güncellemenin aynısı, gönderim yapılmadan çalıştırılır.
            ilerleme?.Report("Otomatik güncelleme kurallarıyla bizdeki stok ve fiyat hesaplanıyor...");
            // Dry-run hook with no key filter, so the whole calculation runs and records every
            // value and reason without writing to the marketplace.
            var kuru = new TekUrunKancasi(p.UrunKodu, kuru: true, izinli: null);
            // Both fields are computed regardless of the stok and fiyat flags; a null log keeps
            // this pass quiet. Any exception here ends the run with Hata set.
            try { await p.CalistirAsync(kuru, true, true, null).ConfigureAwait(false); }
            catch (Exception ex)
            {
                sonuc.Hata = "Bizdeki değerler hesaplanamadı: " + ex.Message;
                return sonuc;
            }

            var kaynak = await KaynakDegerleriAsync(p.Tedarikci, p.UrunKodu).ConfigureAwait(false);
            var satirlar = new Dictionary<string, Ana_form.SfSatir>(StringComparer.OrdinalIgnoreCase);

            // Get-or-create by source code; Varyant is true whenever the key differs from the
            // product code (case-insensitive), so the main row is the one whose key equals
            // UrunKodu.
            Func<string, Ana_form.SfSatir> satirAl = kk =>
            {
                Ana_form.SfSatir r;
                if (!satirlar.TryGetValue(kk, out r))
                {
                    r = new Ana_form.SfSatir
                    {
                        Kod = kk,
                        KaynakKod = kk,
                        Varyant = !string.Equals(kk, p.UrunKodu, StringComparison.OrdinalIgnoreCase)
                    };
                    satirlar[kk] = r;
                }
                return r;
            };

            foreach (var k in kuru.Kalemler)
            {
                // The row is keyed by KaynakKod when present, otherwise by Kod, while s.Kod takes
                // the hook's code, which is the code later used for the marketplace. Any Alan
                // other than "Stok" is treated as a price entry.
                string kk = string.IsNullOrWhiteSpace(k.KaynakKod) ? k.Kod : k.KaynakKod;
                var s = satirAl(kk);
                s.Kod = k.Kod;
                if (k.Alan == "Stok") { s.BizStok = k.Adet; }
                else { s.BizFiyat = k.Fiyat; s.BizListe = k.Liste; }
            }
            // Stok/fiyat üretilmeyen kodlar da nedenleriyle birlikte listede görünsün.
            // Anahtar "kod|Stok" biçimindedir; kod kendisi de '|' içerebilir.
            foreach (var n in kuru.Nedenler.Keys.ToList())
            {
                // LastIndexOf keeps a code that itself contains '|', e.g. "AB|12|Stok" gives
                // "AB|12"; i > 0 skips keys with no separator or an empty code.
                int i = n.LastIndexOf('|');
                if (i > 0) satirAl(n.Substring(0, i));
            }
            // Empty only when the dry run produced neither values nor reasons for any code.
            if (satirlar.Count == 0)
            {
                sonuc.Hata = "Otomatik güncelleme bu ürün için hiçbir stok ya da fiyat değeri üretmedi (ürün yerel veritabanında yok ya da kodu boş).";
                return sonuc;
            }

            foreach (var s in satirlar.Values)
            {
                var notlar = new List<string>();
                KaynakDeger kd;
                if (kaynak.TryGetValue(s.KaynakKod, out kd))
                {
                    notlar.Add("kaynak: " + (kd.Stok ?? "—") + " adet / " + (kd.Fiyat ?? "—") + " TL");
                    int kadet;
                    // Flags the case where we would send 0 while the supplier still has stock,
                    // e.g. supplier Stok "5" and BizStok 0; non-numeric supplier text never
                    // triggers it.
                    if (s.BizStok == 0 && int.TryParse(kd.Stok, out kadet) && kadet > 0)
                        notlar.Add("stok 0 gidiyor (kara liste, kritik stok sınırı, kâr oranı yok ya da fiyat 0)");
                }
                string stokNeden = NedenAl(kuru, s.KaynakKod, "Stok");
                string fiyatNeden = NedenAl(kuru, s.KaynakKod, "Fiyat");
                if (stokNeden != null) notlar.Add("stok: " + stokNeden);
                if (fiyatNeden != null) notlar.Add("fiyat: " + fiyatNeden);
                s.BizNot = string.Join("; ", notlar);
            }

            // Sıralama: önce asıl ürün, sonra varyantlar tedarikçideki sırayla; kaynakta olmayanlar en sonda.
            sonuc.Satirlar = satirlar.Values
                .OrderBy(s =>
                {
                    // Rows absent from the supplier data share int.MaxValue, so ThenBy on Kod
                    // sorts them among themselves, as it does for any other equal Sira.
                    KaynakDeger d;
                    return kaynak.TryGetValue(s.KaynakKod, out d) ? d.Sira : int.MaxValue;
                })
                .ThenBy(s => s.Kod, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // AnaKodlar is cleared first so codes from a previous run on the same platform object
            // do not remain; only non-variant rows are added.
            p.AnaKodlar.Clear();
            foreach (var s in sonuc.Satirlar)
                if (!s.Varyant) p.AnaKodlar.Add(s.Kod);

            // 2) Pazaryerindeki (güncel) değerler
            var gonderilecekKodlar = sonuc.Satirlar.Where(s => s.BizStok.HasValue || s.BizFiyat.HasValue)
                .Select(s => s.Kod).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // py stays null when there is nothing to read or the read fails; okumaHatasi is set
            // only in the failure case.
            Dictionary<string, SfPyDeger> py = null;
            string okumaHatasi = null;
            // Rows with neither value are not read, since nothing could be sent for them.
            if (gonderilecekKodlar.Count > 0)
            {
                ilerleme?.Report(p.Ad + "'daki güncel stok ve fiyat okunuyor...");
                // Only cancellation requested through ct is rethrown; any other error, including a
                // timeout's cancellation, becomes okumaHatasi and sending still proceeds.
                try { py = await p.OkuAsync(gonderilecekKodlar, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { okumaHatasi = Kisalt(ex.Message, 200); }
                if (okumaHatasi != null)
                    Yaz(log, "[" + p.Ad + "][Tek Ürün] Pazaryerindeki değerler okunamadı: " + okumaHatasi +
                             " — karşılaştırma yapılamadığı için değerler yine de gönderilecek.");
            }
            // Every row passes through PyUygula; when py is null, d is null and the read error
            // (possibly null) goes into PyKaynak.
            foreach (var s in sonuc.Satirlar)
            {
                SfPyDeger d = null;
                if (py != null) py.TryGetValue(s.Kod, out d);
                PyUygula(s, d, okumaHatasi, "şimdi okundu");
            }

            // 3) Gönderilecek alanlar belirlenir; yalnız gerçekten "ilan yok" (okundu, bulunamadı) olan kodlar elenir.
            var yazilacak = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ilanYok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sonuc.Satirlar)
            {
                SfPyDeger d2 = null;
                if (py != null) py.TryGetValue(s.Kod, out d2);
                // A code is dropped as having no listing only when the read succeeded and found
                // nothing; failed reads never exclude a code.
                if (d2 != null && d2.Okundu && !d2.Bulundu) ilanYok.Add(s.Kod);
                // A zero or negative computed price is never sent.
                bool fiyatli = s.BizFiyat.HasValue && s.BizFiyat.Value > 0;
                // Each field needs its flag, a computed value and a difference, e.g. BizStok 3
                // against PyStok 3 means no stock send.
                s.StokGidecek  = stok  && s.BizStok.HasValue  && !StokAyni(s)  && !ilanYok.Contains(s.Kod);
                s.FiyatGidecek = fiyat && fiyatli             && !FiyatAyni(s) && !ilanYok.Contains(s.Kod);
            }
            // Bütün barkodlar birlikte gidiyorsa: asıl ürünün ilanı yoksa hiçbiri gönderilmez;
            // gidecek bir alan varsa değeri olan bütün barkodlara gönderilir.
            if (p.HepsiBirlikte)
            {
                // If the main product has no listing, every code is marked as having none and
                // nothing in the group is sent.
                bool ilanySizVar = sonuc.Satirlar.Any(s => !s.Varyant && ilanYok.Contains(s.Kod));
                // In group mode one differing field anywhere sends every row's stock and positive
                // price, even fields not selected by stok or fiyat and fields that already match.
                bool grupGider = !ilanySizVar && sonuc.Satirlar.Any(s => s.StokGidecek || s.FiyatGidecek);
                foreach (var s in sonuc.Satirlar)
                {
                    if (ilanySizVar) ilanYok.Add(s.Kod);
                    s.StokGidecek = grupGider && s.BizStok.HasValue;
                    s.FiyatGidecek = grupGider && s.BizFiyat.HasValue && s.BizFiyat.Value > 0;
                }
            }
            // Keys are added before the no-listing check so they match the final Gidecek flags set
            // above.
            foreach (var s in sonuc.Satirlar)
            {
                if (s.StokGidecek) yazilacak.Add(TekUrunKancasi.Anahtar(s.Kod, "Stok"));
                if (s.FiyatGidecek) yazilacak.Add(TekUrunKancasi.Anahtar(s.Kod, "Fiyat"));
                if (ilanYok.Contains(s.Kod))
                {
                    s.Sonuc = "GÖNDERİLMEDİ";
                    s.Mesaj = p.Ad + "'da bu kodla ilan yok; stok/fiyat yalnız mevcut ilana gönderilir.";
                    continue;
                }
                var nedenler = new List<string>();
                // Reasons for an unsendable field are listed even when the other field is going.
                if (stok && !s.BizStok.HasValue)
                    nedenler.Add("stok gönderilmez: " + (NedenAl(kuru, s.KaynakKod, "Stok") ?? "otomatik güncelleme bu kod için stok değeri üretmiyor"));
                if (fiyat && !s.BizFiyat.HasValue)
                    nedenler.Add("fiyat gönderilmez: " + (NedenAl(kuru, s.KaynakKod, "Fiyat") ?? "otomatik güncelleme bu kod için fiyat değeri üretmiyor"));
                if (fiyat && s.BizFiyat.HasValue && s.BizFiyat.Value <= 0)
                    nedenler.Add("fiyat gönderilmez: hesaplanan fiyat 0 (kara liste ya da tedarikçi fiyatı 0); pazaryerine 0 fiyat gönderilmez");

                // A pending row keeps the other field's reasons in Mesaj; they are carried into
                // the later result messages.
                if (s.StokGidecek || s.FiyatGidecek)
                {
                    s.Sonuc = "SONUÇ BEKLENİYOR";
                    s.Mesaj = string.Join("; ", nedenler);
                }
                else if (nedenler.Count > 0)
                {
                    s.Sonuc = "GÖNDERİLMEDİ";
                    var zaten = new List<string>();
                    if (stok && StokAyni(s)) zaten.Add("stok zaten aynı");
                    if (fiyat && FiyatAyni(s)) zaten.Add("fiyat zaten aynı");
                    s.Mesaj = string.Join("; ", nedenler.Concat(zaten));
                }
                else
                {
                    // No difference and no blocking reason: the marketplace already holds our
                    // values.
                    s.Sonuc = "ZATEN GÜNCEL";
                    s.Mesaj = p.Ad + "'daki değer bizimkiyle aynı; gönderim gerekmedi.";
                }
            }

            // No key to write means no send and no result polling; the rows already hold their
            // final outcome.
            if (yazilacak.Count == 0) return sonuc; // Pazaryeri üzerinde herhangi bir işlem yapılmadı

            // 4) Gönderim: yalnız seçilen anahtarlar (kod|alan) yazılır.
            if (!string.IsNullOrWhiteSpace(p.Notu)) Yaz(log, "[" + p.Ad + "] " + p.Notu);
            ilerleme?.Report(p.Ad + "'ya gönderiliyor...");
            // The sending hook only lets the selected code|field keys through.
            var kanca = new TekUrunKancasi(p.UrunKodu, kuru: false, izinli: yazilacak);
            // Group mode forces both fields on the platform run, since the key filter in the hook
            // decides what is actually written.
            try { await p.CalistirAsync(kanca, stok || p.HepsiBirlikte, fiyat || p.HepsiBirlikte, log).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // Any exception, cancellation included, marks only pending rows as not sent; rows
                // with other outcomes keep them.
                foreach (var s in sonuc.Satirlar.Where(x => x.Sonuc == "SONUÇ BEKLENİYOR"))
                {
                    s.Sonuc = "GÖNDERİLMEDİ";
                    s.Mesaj = "Gönderim sırasında hata: " + Kisalt(ex.Message, 300);
                }
                return sonuc;
            }
            // Gönderim sırasında değer gerçekten yazılmayan alanlar bekleyen sayılmaz; nedeni mesaja eklenir.
            var bekleyen = new List<Ana_form.SfSatir>();
            // Reconciles planned sends with what the hook actually sent; a field that produced no
            // value this time gets its reason appended.
            foreach (var s in sonuc.Satirlar.Where(x => x.Sonuc == "SONUÇ BEKLENİYOR"))
            {
                bool stokFiilen = s.StokGidecek && kanca.GonderildiMi(s.Kod, "Stok");
                bool fiyatFiilen = s.FiyatGidecek && kanca.GonderildiMi(s.Kod, "Fiyat");
                var nedenlerKalan = new List<string>();
                if (!string.IsNullOrWhiteSpace(s.Mesaj)) nedenlerKalan.Add(s.Mesaj);
                if (s.StokGidecek && !stokFiilen)
                    nedenlerKalan.Add("stok bu sefer gönderilmedi: " + (NedenAl(kanca, s.KaynakKod, "Stok") ?? "değer oluşmadı"));
                if (s.FiyatGidecek && !fiyatFiilen)
                    nedenlerKalan.Add("fiyat bu sefer gönderilmedi: " + (NedenAl(kanca, s.KaynakKod, "Fiyat") ?? "değer oluşmadı"));
                // Gidecek flags are narrowed to what was really sent, which the confirmation check
                // below relies on.
                s.StokGidecek = stokFiilen;
                s.FiyatGidecek = fiyatFiilen;
                s.Mesaj = string.Join("; ", nedenlerKalan);
                if (!stokFiilen && !fiyatFiilen) s.Sonuc = "GÖNDERİLMEDİ";
                else bekleyen.Add(s);
            }
            // The platform processes the send responses held by the hook before Redler is read.
            p.YanitlariIsle(kanca);

            // 5) Sonuç: önce reddedilenler işlenir, sonra artan aralıklarla sonuç sorgulanır ve değer yeniden okunur.
            var kabul = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // “Başarılı” diyen ama yeni değer henüz okunamayan kodlar
            // Moves rows that have a rejection in kanca.Redler out of the pending list; iterating
            // a copy allows removal inside the loop.
            Action redleriUygula = () =>
            {
                foreach (var s in bekleyen.ToList())
                {
                    string red;
                    if (!kanca.Redler.TryGetValue(s.Kod, out red)) continue;
                    s.Sonuc = "REDDEDİLDİ";
                    s.Mesaj = Birlesik(s.Mesaj, red);
                    bekleyen.Remove(s);
                }
            };
            redleriUygula();
            // At most Merdiven.Length rounds, waiting 15+30+45+60+90 = 240 seconds in total, which
            // is the roughly four minutes named in the final message.
            for (int tur = 0; bekleyen.Count > 0 && tur < Merdiven.Length; tur++)
            {
                int n = Merdiven[tur];
                ilerleme?.Report(p.Ad + " sonucu bekleniyor — " + n + " sn sonra sorgulanacak...");
                Yaz(log, "[" + p.Ad + "][Tek Ürün] " + bekleyen.Count + " kod için sonuç bekleniyor — " + n + " sn sonra sorgulanacak.");
                // Cancellation during the wait throws and ends the whole run with the exception.
                await Task.Delay(n * 1000, ct).ConfigureAwait(false);

                Dictionary<string, SfIslemSonucu> isl = null;
                // Query errors are logged and isl stays null; the round still re-reads values.
                try { isl = await p.SonucSorgulaAsync(kanca, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Yaz(log, "[" + p.Ad + "][Tek Ürün] Sonuç sorgusu hata verdi: " + Kisalt(ex.Message, 200)); }

                redleriUygula();
                foreach (var s in bekleyen.ToList())
                {
                    SfIslemSonucu i;
                    // A code missing from the result, or a null entry, is left pending; Basarili
                    // null is neither accepted nor rejected.
                    if (isl == null || !isl.TryGetValue(s.Kod, out i) || i == null) continue;
                    if (i.Basarili == false) // somut red (Basarili=true dönerse yeni değer yine de okumayla doğrulanır)
                    {
                        s.Sonuc = "REDDEDİLDİ";
                        s.Mesaj = Birlesik(s.Mesaj, i.Mesaj);
                        bekleyen.Remove(s);
                    }
                    else if (i.Basarili == true)
                        kabul[s.Kod] = i.Mesaj ?? "";
                }
                if (bekleyen.Count == 0) break;

                Dictionary<string, SfPyDeger> yeni = null;
                // Only codes still pending are re-read; a failed read leaves yeni null for this
                // round.
                try { yeni = await p.OkuAsync(bekleyen.Select(x => x.Kod).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* bu turun okuması başarısız — sonraki tur yeniden denenir */ }

                foreach (var s in bekleyen.ToList())
                {
                    SfPyDeger d2 = null;
                    // A value counts as read only if the read succeeded and found the listing.
                    bool okundu = yeni != null && yeni.TryGetValue(s.Kod, out d2) && d2 != null && d2.Okundu && d2.Bulundu;
                    if (okundu) PyUygula(s, d2, null, "gönderimden sonra okundu");
                    // Yalnız gönderilen alanların hepsi yeni değere ulaştıysa "güncellendi" sayılır.
                    bool tuttu = okundu && (!s.StokGidecek || (d2.Stok.HasValue && s.BizStok.HasValue && d2.Stok.Value == s.BizStok.Value))
                                        && (!s.FiyatGidecek || (d2.Fiyat.HasValue && s.BizFiyat.HasValue && Yuvarla(d2.Fiyat.Value) == Yuvarla(s.BizFiyat.Value)));
                    // Only fields actually sent must match, e.g. stock-only send with BizStok 7
                    // and a new read of 7 confirms even if the price differs.
                    string kbl;
                    bool basarili = kabul.TryGetValue(s.Kod, out kbl);
                    if (tuttu)
                    {
                        s.Sonuc = "GÜNCELLENDİ";
                        s.Mesaj = Birlesik(s.Mesaj, "yeni değer " + p.Ad + "'da görüldü" + (basarili && !string.IsNullOrWhiteSpace(kbl) ? " (" + kbl + ")" : ""));
                        bekleyen.Remove(s);
                    }
                    else if (basarili && !okundu)
                    {
                        // Pazaryeri işlemi kabul etti ama yeni değer okunamadı; kabul sonucu esas alınır.
                        s.Sonuc = "GÜNCELLENDİ";
                        s.Mesaj = Birlesik(s.Mesaj, p.Ad + " işlemin başarılı olduğunu bildirdi" + (string.IsNullOrWhiteSpace(kbl) ? "" : " (" + kbl + ")") + "; yeni değer okunamadığı için ayrıca doğrulanamadı");
                        bekleyen.Remove(s);
                    }
                }
            }
            // Rows still pending after the last round keep the pending outcome, with a message
            // that depends on whether a success was reported.
            foreach (var s in bekleyen)
            {
                s.Sonuc = "SONUÇ BEKLENİYOR";
                string kbl;
                s.Mesaj = kabul.TryGetValue(s.Kod, out kbl)
                    ? Birlesik(s.Mesaj, p.Ad + " başarılı bildirdi ama yeni değer henüz görünmüyor" + (string.IsNullOrWhiteSpace(kbl) ? "" : " (" + kbl + ")") + "; birazdan tekrar bakın")
                    : Birlesik(s.Mesaj, p.Ad + "'ya iletildi; yaklaşık 4 dakikada sonuç gelmedi ya da değer yansımadı; birazdan tekrar bakın");
            }
            return sonuc;
        }

        /// <summary>
        /// Joins two messages with "; ", dropping a blank side; if both are blank the result is b,
        /// or "" when b is null.
        /// </summary>
        static string Birlesik(string a, string b) => string.IsNullOrWhiteSpace(a) ? b ?? "" : (string.IsNullOrWhiteSpace(b) ? a : a + "; " + b);

        /// <summary>
        /// Flattens line breaks to spaces, trims, and cuts to max characters plus "...", so the
        /// result can be max+3 long; null becomes "".
        /// </summary>
        static string Kisalt(string s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }

        /// <summary>
        /// Wait in seconds before each result query round, one entry per round.
        /// </summary>
        static readonly int[] Merdiven = { 15, 30, 45, 60, 90 };
    }
}
