/*
 * Compares a store's Pazarama listings with target records kept in a separate SQLite file and
 * sends only the differences. PzFarklariHesapla streams target rows joined to listings in code
 * order, treats each run of rows that share a code as one card, and picks one target per card. It
 * writes each stock or price difference into pz_fark and tallies the outcomes in an N11FarkOzeti.
 * PzFarklariGonderAsync then pages through that store's pz_fark rows and posts them in batches
 * while holding the per-ApiKey lock. PzMenudenMagazayiKarsilastirAsync gathers credentials and
 * supplier links from a menu node and hands them to the store-level update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    // PAZARAMA MAĞAZA KARŞILAŞTIRMALI GÜNCELLEME:
    // Mağazanın ilanları ile hedef kayıtlar ayrı bir SQLite dosyasında karşılaştırılır.
    // Fark = aktarım kodu + adet + fiyat. Mağazada olmayan güncellenmez; aynı koda düşen kopyalar tek kayda indirgenir.
    // Gönderimler satıcı ApiKey'ine göre PazaramaSaticiKilidi ile sıraya sokulur.
    public partial class Ana_form : Form
    {
        /// <summary>
        /// WAL mode and a 120-second busy timeout let the reading and writing connections below use
        /// the same file at once. The path is relative, so it resolves against the process working
        /// directory.
        /// </summary>
        const string PzKarsilastirmaDb =
            "Data Source=pazarama_karsilastirma.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=120000;";

        // Paketler arasında beklenen süre.
        const int PzPaketAraligiMs = 12000;

        // ---------- SAYIM ----------
        static N11FarkOzeti PzFarklariHesapla(string magaza, bool stokTuru)
        {
            var ozet = new N11FarkOzeti();
            // The reader streams the joined rows while the writer holds one insert transaction, so
            // the two jobs use separate connections.
            using (var oku = new SQLiteConnection(PzKarsilastirmaDb))
            using (var yaz = new SQLiteConnection(PzKarsilastirmaDb))
            {
                oku.Open();
                yaz.Open();
                // The inner join means targets that have no listing in the store are never
                // compared. Ordering by code keeps all candidates for one code next to each other,
                // which the grouping loop below relies on.
                using (var sorgu = new SQLiteCommand(
                    @"
SELECT h.kod, h.tedarikci, h.urun_kodu, h.varyant, h.ana_kod, h.stok, h.satis, h.liste,
       i.kod AS ilan_kodu, i.grup_kodu, i.adet, i.satis AS ilan_satis, i.liste AS ilan_liste
FROM pz_hedef h
JOIN pz_ilan i ON i.magaza = h.magaza AND i.kod = h.kod
WHERE h.magaza = @m
ORDER BY h.kod;", oku))
                using (var tx = yaz.BeginTransaction())
                using (var gonder = new SQLiteCommand(
                    @"
INSERT INTO pz_fark (magaza, kod, adet, satis, liste)
VALUES (@m, @k, @a, @sf, @lf);", yaz, tx))
                {
                    sorgu.Parameters.AddWithValue("@m", magaza);
                    // Insert parameters are created once, and only their Values change for each
                    // card.
                    gonder.Parameters.Add("@m", DbType.String).Value = magaza;
                    var pK = gonder.Parameters.Add("@k", DbType.String);
                    var pA = gonder.Parameters.Add("@a", DbType.Int32);
                    var pSf = gonder.Parameters.Add("@sf", DbType.Double);
                    var pLf = gonder.Parameters.Add("@lf", DbType.Double);

                    // Listing fields are taken from the first row of each card and read by
                    // kartBitti through the closure. They must stay unchanged until that card has
                    // been flushed.
                    string oncekiKod = null, ilanKodu = null, ilanGrupKodu = null;
                    int? ilanAdet = null;
                    decimal? ilanSatis = null, ilanListe = null;
                    var adaylar = new List<N11Hedef>();

                    // Aktarım kodu + adet + fiyat karşılaştırması; fark olanlar pz_fark tablosuna yazılır.
                    Action kartBitti = () =>
                    {
                        // The list is empty on the first call, before any row has been read, and
                        // also when the query returns nothing.
                        if (adaylar.Count == 0)
                            return;
                        ozet.Eslesen++;

                        N11Hedef secilen;
                        if (adaylar.Count == 1)
                        {
                            secilen = adaylar[0];
                        }
                        else if (adaylar.All(a => !a.Varyant))
                        {
                            secilen = adaylar.OrderByDescending(a => a.Stok).First();
                            ozet.CakismaCozulen++;
                        }
                        else
                        {
                            // For variants, only candidates whose trimmed AnaKod matches the
                            // listing's group code, ignoring case, are kept. The group code was
                            // already trimmed when it was read.
                            var ataGrubu = string.IsNullOrWhiteSpace(ilanGrupKodu)
                                ? new List<N11Hedef>()
                                : adaylar.Where(a =>
                                    string.Equals((a.AnaKod ?? "").Trim(),
                                        ilanGrupKodu, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (ataGrubu.Count > 0)
                            {
                                secilen = ataGrubu.OrderByDescending(a => a.Stok).First();
                                ozet.CakismaCozulen++;
                            }
                            else
                            {
                                secilen = new N11Hedef { StokKodu = adaylar[0].StokKodu, Stok = 0 };
                                ozet.CakismaSifirlanan++;
                            }
                        }

                        // Prices are only compared when stock is positive, the sale price is
                        // positive and a list price exists. With Stok 0, for example, no price is
                        // sent.
                        bool fiyatDolu = secilen.Stok > 0 && secilen.Satis.HasValue &&
                                         secilen.Satis.Value > 0 && secilen.Liste.HasValue;
                        // A listing with no stock count always counts as different.
                        bool adetFarkli = !ilanAdet.HasValue || ilanAdet.Value != secilen.Stok;
                        bool fiyatFarkli = fiyatDolu && (!ilanSatis.HasValue || ilanSatis.Value != secilen.Satis.Value
                                                         || !ilanListe.HasValue || ilanListe.Value != secilen.Liste.Value);
                        if (adetFarkli) ozet.StokFarki++;
                        if (fiyatFarkli) ozet.FiyatFarki++;

                        // Both kinds of difference are added to the summary, but only the one for
                        // the current mode decides whether a row is written.
                        bool farkli = stokTuru ? adetFarkli : fiyatFarkli;
                        if (!farkli)
                        {
                            ozet.Guncel++;
                            return;
                        }

                        ozet.Farkli++;
                        if (stokTuru && secilen.Stok == 0) ozet.Sifirlanacak++;
                        // The listing's own code is written, not the target's.
                        pK.Value = ilanKodu;
                        pA.Value = secilen.Stok;
                        // When prices are not usable they are stored as NULL. A stock-mode row
                        // still carries its count, and the sender skips price rows that lack
                        // either price.
                        pSf.Value = fiyatDolu ? (object)(double)secilen.Satis.Value : DBNull.Value;
                        pLf.Value = fiyatDolu ? (object)(double)secilen.Liste.Value : DBNull.Value;
                        gonder.ExecuteNonQuery();
                    };

                    using (var dr = sorgu.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string hSql = dr["kod"]?.ToString() ?? "";
                            // A new card starts when the code differs from the previous one,
                            // ignoring case. The previous card is flushed before the state is
                            // reset.
                            if (oncekiKod == null || !N11KNocaseEsit(oncekiKod, hSql))
                            {
                                kartBitti();
                                adaylar.Clear();
                                oncekiKod = hSql;
                                ilanKodu = dr["ilan_kodu"]?.ToString() ?? hSql;
                                ilanGrupKodu = dr["grup_kodu"] == DBNull.Value ? null : dr["grup_kodu"]?.ToString()?.Trim();
                                // A NULL count stays null so that kartBitti treats it as a stock
                                // difference.
                                ilanAdet = dr["adet"] is DBNull ? (int?)null : Convert.ToInt32(dr["adet"]);
                                ilanSatis = N11KDbOku(dr["ilan_satis"]);
                                ilanListe = N11KDbOku(dr["ilan_liste"]);
                            }
                            adaylar.Add(new N11Hedef
                            {
                                StokKodu = hSql,
                                Tedarikci = dr["tedarikci"]?.ToString(),
                                UrunKodu = dr["urun_kodu"]?.ToString(),
                                Varyant = Convert.ToInt32(dr["varyant"]) == 1,
                                AnaKod = dr["ana_kod"] == DBNull.Value ? null : dr["ana_kod"]?.ToString(),
                                Stok = Convert.ToInt32(dr["stok"]),
                                Satis = N11KDbOku(dr["satis"]),
                                Liste = N11KDbOku(dr["liste"])
                            });
                        }
                    }
                    // Flushes the last card, which no following row would trigger. If anything
                    // throws before the commit, disposing the transaction discards the inserts.
                    kartBitti();
                    tx.Commit();
                }
            }
            return ozet;
        }

        // ---------- GÖNDER ----------
        // 1000 kayıtlık paketler; aynı ApiKey'e ait gönderimler PazaramaSaticiKilidi ile sıraya sokulur
        // ve paketler arasında PzPaketAraligiMs beklenir.
        async Task<int> PzFarklariGonderAsync(string magaza, string magazaAdi, string apiKey, string apiSecretKey,
            bool stokTuru, int farkSayisi, string etiket)
        {
            // Used only for logging. For example, 2500 rows gives 3 batches. Math.Max in the log
            // lines keeps the total from showing lower than the current batch number.
            int toplamPaket = (int)Math.Ceiling(farkSayisi / 1000.0);
            int paketNo = 0, kabul = 0;
            // Keyset paging: each pass reopens a connection and reads the next 1000 rows after the
            // last rowid seen.
            long sonRowid = 0;

            var saticiKilidi = PazaramaSaticiKilidi(apiKey);
            // The lock is held for all batches and the waits between them, so another send with
            // the same ApiKey waits until this store is finished. The finally block releases it on
            // break or exception.
            await saticiKilidi.WaitAsync().ConfigureAwait(false);
            try
            {
                while (true)
                {
                    var paket = new List<object>();
                    using (var oku = new SQLiteConnection(PzKarsilastirmaDb))
                    {
                        oku.Open();
                        using (var sorgu = new SQLiteCommand(
                            @"
SELECT rowid, kod, adet, satis, liste FROM pz_fark
WHERE magaza = @m AND rowid > @r
ORDER BY rowid
LIMIT @n;", oku))
                        {
                            sorgu.Parameters.AddWithValue("@m", magaza);
                            sorgu.Parameters.AddWithValue("@r", sonRowid);
                            sorgu.Parameters.AddWithValue("@n", 1000);
                            using (var dr = sorgu.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    // The rowid advances for every row read, including price rows
                                    // that are skipped, so no row is read twice.
                                    sonRowid = Convert.ToInt64(dr["rowid"]);
                                    string kod = dr["kod"]?.ToString();
                                    if (stokTuru)
                                    {
                                        paket.Add(new { code = kod,
                                            stockCount = Convert.ToInt32(dr["adet"]) });
                                    }
                                    else
                                    {
                                        var sf = N11KDbOku(dr["satis"]);
                                        var lf = N11KDbOku(dr["liste"]);
                                        if (sf.HasValue && lf.HasValue)
                                            paket.Add(new { code = kod, listPrice = lf.Value, salePrice = sf.Value });
                                    }
                                }
                            }
                        }
                    }
                    // The loop ends as soon as a read yields nothing to send.
                    if (paket.Count == 0)
                        break;

                    paketNo++;
                    string json = JsonConvert.SerializeObject(new { items = paket });

                    async Task<string> TokenAlAsync() =>
                        await PazaramaTokenManager.GetTokenAsync(apiKey, apiSecretKey).ConfigureAwait(false);

                    string token;
                    // If no token can be obtained, the remaining batches are dropped and the count
                    // accepted so far is returned.
                    try { token = await TokenAlAsync().ConfigureAwait(false); }
                    catch (Exception tx)
                    {
                        PzKLog($"{etiket}[İPTAL] {magazaAdi} → Token alınamadı (API pasif/yanlış): {tx.Message}");
                        break;
                    }

                    var sonuc = stokTuru
                        ? await TrySendUpdateStockToPazaramaAsync(token, json).ConfigureAwait(false)
                        : await TrySendUpdatePriceToPazaramaAsync(token, json).ConfigureAwait(false);

                    // On a 401 the cached token is invalidated and the same batch is retried once
                    // with a fresh token. A second 401 falls through to the abort below.
                    if (sonuc.Status == 401)
                    {
                        PazaramaTokenManager.Invalidate(apiKey, apiSecretKey);
                        try
                        {
                            token = await TokenAlAsync().ConfigureAwait(false);
                            sonuc = stokTuru
                                ? await TrySendUpdateStockToPazaramaAsync(token, json).ConfigureAwait(false)
                                : await TrySendUpdatePriceToPazaramaAsync(token, json).ConfigureAwait(false);
                        }
                        catch (Exception tx2)
                        {
                            PzKLog($"{etiket}[İPTAL] {magazaAdi} → Token yenilenemedi: {tx2.Message}");
                            break;
                        }
                    }

                    // Authorization failures stop the whole run, because further batches would
                    // fail the same way.
                    if (sonuc.Status == 401 || sonuc.Status == 403)
                    {
                        PzKLog($"{etiket}[İPTAL] {magazaAdi} → Mağaza API'si pasif veya yetkisiz! " +
                               "Kalan paketler gönderilmedi.");
                        break;
                    }

                    // A successful HTTP status is still treated as a rejection when the body has a
                    // boolean success set to false. A body that is missing or cannot be parsed
                    // leaves the status result unchanged.
                    bool okey = sonuc.Success;
                    if (okey)
                    {
                        try
                        {
                            JToken suc = JObject.Parse(sonuc.Body ?? "")["success"];
                            if (suc != null && suc.Type == JTokenType.Boolean && !suc.Value<bool>())
                                okey = false;
                        }
                        catch { }
                    }

                    if (okey)
                    {
                        // Counts every item in an accepted batch; no per-item confirmation is
                        // checked.
                        kabul += paket.Count;
                        PzKLog($"{etiket} {magazaAdi} → paket {paketNo}/{Math.Max(toplamPaket, paketNo)}: " +
                               $"{paket.Count} kayıt sıraya alındı.");
                    }
                    else
                    {
                        PzKLog($"{etiket}[HATA] {magazaAdi} → paket {paketNo}/" +
                               $"{Math.Max(toplamPaket, paketNo)} kabul edilmedi. HTTP {sonuc.Status} | " +
                               $"{HbKisalt(sonuc.Body ?? "", 400)}");
                    }
                    // This wait also runs after the final batch, before the empty read ends the
                    // loop, and it happens while the lock is still held.
                    await Task.Delay(PzPaketAraligiMs).ConfigureAwait(false);
                }
            }
            finally
            {
                saticiKilidi.Release();
            }
            return kabul;
        }

        async Task PzMenudenMagazayiKarsilastirAsync(ToolStripMenuItem magazaItem, bool stokTuru)
        {
            // Bir menü düğümünden satıcıyı karşılaştırmalı güncelle.
            string magazaAdi = null, magazaId = null, apiKey = null, apiSecretKey = null, tedarikci = null;
            var baglantilar = new List<string>();
            // Each tagged child overwrites the credential variables, so the last tagged child's
            // values are used, while suppliers from all children are collected. A Tag that lacks
            // one of these properties throws at runtime, because access is dynamic.
            foreach (object o in magazaItem.DropDownItems)
            {
                var mi = o as ToolStripMenuItem;
                if (mi == null || mi.Tag == null)
                    continue;
                dynamic secenek = mi.Tag;
                magazaAdi = secenek.MagazaAdi?.ToString();
                magazaId = secenek.MagazaId?.ToString();
                apiKey = secenek.ApiKey?.ToString();
                apiSecretKey = secenek.ApiSecretKey?.ToString();
                tedarikci = secenek.Tedarikci?.ToString();
                if (!string.IsNullOrWhiteSpace(tedarikci))
                    baglantilar.Add(tedarikci);
            }
            // With no supplier links, the method returns quietly without writing a log entry.
            if (baglantilar.Count == 0)
                return;
            if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(apiSecretKey))
            {
                PzKLog((stokTuru ? "[PZ-STOK]" : "[PZ-FIYAT]") + $"[ATLANDI] {magazaAdi} API bilgileri eksik.");
                return;
            }
            await PzMagazayiKarsilastirmaliGuncelleAsync(magazaAdi, magazaId, apiKey, apiSecretKey,
                baglantilar, stokTuru).ConfigureAwait(false);
        }
    }
}
