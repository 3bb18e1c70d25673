/*
 * Builds SQLite scratch tables for comparing supplier inventory with store listings, and defines
 * plain data holders for inventory rows, send results and counters. TyGeciciHedefDb copies variant
 * rows and new-code mappings from a source connection into its own connection, tagged with its
 * _magaza value, then answers per-product lookups through commands prepared on first use.
 * TrrHedefTablosu buffers barcode, stock and price records, upserts them in batches and replays
 * them in insertion order. TrrIlanSorgu reads and updates listing stock and price by barcode. The
 * holder classes have no behaviour, apart from two string members on TyMagazaKaydi.
 */
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private sealed partial class TyGeciciHedefDb : IDisposable
        {
            /// <summary>
            /// Calls Sil for ty_varyant, then copies the supplier's variant rows into it and
            /// returns how many were inserted. Rows with an empty product code or barcode are
            /// skipped and not counted. No transaction is opened until the first kept row, so an
            /// empty or all-skipped source writes nothing and returns 0.
            /// </summary>
            public int VaryantlariYukle(SQLiteConnection kaynak, string tedarikci)
            {
                Sil("ty_varyant");
                int num = 0;
                using (SQLiteCommand sQLiteCommand = new SQLiteCommand("SELECT urun_kodu, varyant_barkod, varyant_stok, varyant_fiyat FROM urun_varyantlari WHERE kaynak_adi=@k;", kaynak))
                {
                    using SQLiteCommand sQLiteCommand2 = new SQLiteCommand("INSERT INTO ty_varyant (magaza, vsira, urun_kodu, barkod, stok, fiyat) VALUES (@m, @s, @u, @b, @st, @f);", _conn);
                    sQLiteCommand.Parameters.AddWithValue("@k", tedarikci);
                    SQLiteParameter val = sQLiteCommand2.Parameters.Add("@m", DbType.String);
                    val.Value = _magaza;
                    SQLiteParameter val2 = sQLiteCommand2.Parameters.Add("@s", DbType.Int64);
                    SQLiteParameter val3 = sQLiteCommand2.Parameters.Add("@u", DbType.String);
                    SQLiteParameter val4 = sQLiteCommand2.Parameters.Add("@b", DbType.String);
                    SQLiteParameter val5 = sQLiteCommand2.Parameters.Add("@st", DbType.Int32);
                    SQLiteParameter val6 = sQLiteCommand2.Parameters.Add("@f", DbType.String);
                    SQLiteTransaction sQLiteTransaction = null;
                    try
                    {
                        using SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader();
                        while (sQLiteDataReader.Read())
                        {
                            string text = TyMetin(sQLiteDataReader["urun_kodu"]);
                            string text2 = TyMetin(sQLiteDataReader["varyant_barkod"]);
                            if (!string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(text2))
                            {
                                // Stock and price go through the shared TyDbTamsayi and
                                // TyDbOndalik helpers, so the same conversion rules apply as
                                // elsewhere in the form.
                                int value = TyDbTamsayi(sQLiteDataReader["varyant_stok"]);
                                decimal value2 = TyDbOndalik(sQLiteDataReader["varyant_fiyat"]);
                                if (sQLiteTransaction == null)
                                {
                                    sQLiteTransaction = _conn.BeginTransaction();
                                    sQLiteCommand2.Transaction = sQLiteTransaction;
                                }
                                num++;
                                // vsira starts at 1 and rises by one for each kept row, so it
                                // records the source read order. For example, the third kept row
                                // gets 3, and Varyantlar sorts by this column to give that order
                                // back.
                                val2.Value = (long)num;
                                val3.Value = text;
                                val4.Value = text2;
                                val5.Value = value;
                                // Price is stored as invariant text, so 12.5m becomes "12.5" and
                                // not "12,5", whatever the current culture is.
                                val6.Value = value2.ToString(CultureInfo.InvariantCulture);
                                sQLiteCommand2.ExecuteNonQuery();
                                // The work is committed in batches of 2000 rows.
                                // The next qualifying row then opens a new transaction.
                                if (num % 2000 == 0)
                                {
                                    // The command is detached and the local is cleared before
                                    // Commit. The finally block then sees null and does not
                                    // dispose a transaction that was already committed.
                                    sQLiteCommand2.Transaction = null;
                                    SQLiteTransaction sQLiteTransaction2 = sQLiteTransaction;
                                    sQLiteTransaction = null;
                                    try
                                    {
                                        sQLiteTransaction2.Commit();
                                    }
                                    finally
                                    {
                                        ((IDisposable)sQLiteTransaction2)?.Dispose();
                                    }
                                }
                            }
                        }
                        // Commits the last partial batch. With 4500 kept rows, commits happen at
                        // 2000 and 4000 inside the loop, and the remaining 500 are committed here.
                        if (sQLiteTransaction != null)
                        {
                            sQLiteCommand2.Transaction = null;
                            SQLiteTransaction sQLiteTransaction3 = sQLiteTransaction;
                            sQLiteTransaction = null;
                            try
                            {
                                sQLiteTransaction3.Commit();
                            }
                            finally
                            {
                                ((IDisposable)sQLiteTransaction3)?.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        // The transaction is only non-null here if an exception left a batch open.
                        // Disposing an uncommitted ADO.NET transaction rolls that batch back,
                        // while batches already committed stay in the table. Errors from Dispose
                        // are swallowed so the original exception keeps propagating.
                        if (sQLiteTransaction != null)
                        {
                            try
                            {
                                ((IDisposable)sQLiteTransaction).Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                return num;
            }

            /// <summary>
            /// Returns the variants of one product for this store in vsira order, or an empty list
            /// if none match. The command is built once and kept in _varyantOku, and the store
            /// parameter is bound only then, so later calls just rebind the product code. A NULL
            /// price becomes 0.
            /// </summary>
            public List<TyVaryant> Varyantlar(string urunKodu)
            {
                if (_varyantOku == null)
                {
                    _varyantOku = new SQLiteCommand("SELECT barkod, stok, fiyat FROM ty_varyant WHERE magaza = @m AND urun_kodu = @u ORDER BY vsira;", _conn);
                    SQLiteParameter val = _varyantOku.Parameters.Add("@m", DbType.String);
                    val.Value = _magaza;
                    _varyantOku.Parameters.Add("@u", DbType.String);
                }
                _varyantOku.Parameters["@u"].Value = urunKodu;
                List<TyVaryant> list = new List<TyVaryant>();
                using (SQLiteDataReader sQLiteDataReader = _varyantOku.ExecuteReader())
                {
                    while (sQLiteDataReader.Read())
                    {
                        list.Add(new TyVaryant
                        {
                            Barkod = TyYalinMetin(sQLiteDataReader, 0),
                            Stok = Convert.ToInt32(sQLiteDataReader.GetValue(1), CultureInfo.InvariantCulture),
                            Fiyat = TyYalinOndalikOku(sQLiteDataReader, 2) ?? 0m
                        });
                    }
                }
                return list;
            }

            /// <summary>
            /// Calls Sil for ty_yenikod, then copies new-code mappings for the Trendyol platform.
            /// The source rows are filtered by magazaForDb and tedarikci, but the target rows are
            /// tagged with this instance's _magaza. Batching and rollback work as in
            /// VaryantlariYukle, with a commit every 2000 rows.
            /// </summary>
            public void YeniKodlariYukle(SQLiteConnection kaynak, string magazaForDb, string tedarikci)
            {
                Sil("ty_yenikod");
                using SQLiteCommand sQLiteCommand = new SQLiteCommand("\nSELECT urun_kodu, yeni_urun_kodu FROM yeni_urun_kodlari\nWHERE platform='Trendyol' AND magaza=@m AND tedarikci=@t;", kaynak);
                using SQLiteCommand sQLiteCommand2 = new SQLiteCommand("INSERT OR IGNORE INTO ty_yenikod (magaza, kod, yeni) VALUES (@m, @k, @y);", _conn);
                sQLiteCommand.Parameters.AddWithValue("@m", magazaForDb);
                sQLiteCommand.Parameters.AddWithValue("@t", tedarikci);
                SQLiteParameter val = sQLiteCommand2.Parameters.Add("@m", DbType.String);
                val.Value = _magaza;
                SQLiteParameter val2 = sQLiteCommand2.Parameters.Add("@k", DbType.String);
                SQLiteParameter val3 = sQLiteCommand2.Parameters.Add("@y", DbType.String);
                SQLiteTransaction sQLiteTransaction = null;
                int num = 0;
                try
                {
                    using SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader();
                    while (sQLiteDataReader.Read())
                    {
                        string text = TyMetin(sQLiteDataReader["urun_kodu"]);
                        // Only an empty old code skips a row. The new code is stored even when it
                        // is empty.
                        if (text.Length != 0)
                        {
                            if (sQLiteTransaction == null)
                            {
                                sQLiteTransaction = _conn.BeginTransaction();
                                sQLiteCommand2.Transaction = sQLiteTransaction;
                            }
                            num++;
                            val2.Value = text;
                            val3.Value = TyMetin(sQLiteDataReader["yeni_urun_kodu"]);
                            sQLiteCommand2.ExecuteNonQuery();
                            if (num % 2000 == 0)
                            {
                                sQLiteCommand2.Transaction = null;
                                SQLiteTransaction sQLiteTransaction2 = sQLiteTransaction;
                                sQLiteTransaction = null;
                                try
                                {
                                    sQLiteTransaction2.Commit();
                                }
                                finally
                                {
                                    ((IDisposable)sQLiteTransaction2)?.Dispose();
                                }
                            }
                        }
                    }
                    if (sQLiteTransaction != null)
                    {
                        sQLiteCommand2.Transaction = null;
                        SQLiteTransaction sQLiteTransaction3 = sQLiteTransaction;
                        sQLiteTransaction = null;
                        try
                        {
                            sQLiteTransaction3.Commit();
                        }
                        finally
                        {
                            ((IDisposable)sQLiteTransaction3)?.Dispose();
                        }
                    }
                }
                finally
                {
                    if (sQLiteTransaction != null)
                    {
                        try
                        {
                            ((IDisposable)sQLiteTransaction).Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Looks up the new code for one old code in this store, using a command prepared on
            /// first call as in Varyantlar. It returns null when there is no row or the column is
            /// NULL. An empty stored value comes back as an empty string, not null.
            /// </summary>
            public string YeniKod(string kod)
            {
                if (_yeniKodOku == null)
                {
                    _yeniKodOku = new SQLiteCommand("SELECT yeni FROM ty_yenikod WHERE magaza = @m AND kod = @k;", _conn);
                    SQLiteParameter val = _yeniKodOku.Parameters.Add("@m", DbType.String);
                    val.Value = _magaza;
                    _yeniKodOku.Parameters.Add("@k", DbType.String);
                }
                _yeniKodOku.Parameters["@k"].Value = kod;
                object obj = _yeniKodOku.ExecuteScalar();
                if (obj != null && obj != DBNull.Value)
                {
                    return Convert.ToString(obj, CultureInfo.InvariantCulture);
                }
                return null;
            }

            /// <summary>
            /// Disposes the cached lookup commands, which are still null if they were never used,
            /// before the connection they run on.
            /// </summary>
            public void Dispose()
            {
                _varyantOku?.Dispose();
                _yeniKodOku?.Dispose();
                _conn.Dispose();
            }
        }

        /// <summary>
        /// Pairs a JSON item to be sent with the TrendyolEsitlemeDb result record that tracks it.
        /// </summary>
        private sealed class TyGidecek
        {
            public JObject Kalem;

            public TrendyolEsitlemeDb.SonucSatiri Kayit;
        }

        /// <summary>
        /// Collects the rows read from the store inventory together with the read status: an
        /// incomplete flag, an authorization-error flag, an error text, and counts of content read
        /// and total content.
        /// </summary>
        private sealed class TyEnvanterOkumasi
        {
            public List<TrendyolEsitlemeDb.EnvanterSatiri> Satirlar = new List<TrendyolEsitlemeDb.EnvanterSatiri>();

            public bool Eksik;

            public bool YetkiHatasi;

            public string Hata;

            /// <summary>
            /// Starts at -1 rather than 0, so a total that was never set can be told apart from a
            /// real total of zero.
            /// </summary>
            public int ToplamIcerik = -1;

            public int OkunanIcerik;
        }

        internal sealed class TyHedef
        {
            public string Tedarikci;

            public string UrunKodu;

            public string Barkod;

            public int HedefStok;

            public decimal? HedefFiyat;

            public decimal? HedefListe;

            public string Ad;

            public string SifirlamaSebebi;

            public string AnaKod;

            public bool Varyant;
        }

        /// <summary>
        /// Indexes target records. Both dictionaries ignore case, so "ab12" and "AB12" land on the
        /// same entry. Adaylar maps a key to several records, and Tumu keeps every record in a flat
        /// list.
        /// </summary>
        private sealed class TyHedefHaritasi
        {
            /// <summary>
            /// A dictionary can hold only one record per key, so a second record with the same key
            /// must replace or be dropped, whereas Adaylar can hold both.
            /// </summary>
            public Dictionary<string, TyHedef> Harita = new Dictionary<string, TyHedef>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, List<TyHedef>> Adaylar = new Dictionary<string, List<TyHedef>>(StringComparer.OrdinalIgnoreCase);

            public List<TyHedef> Tumu = new List<TyHedef>();
        }

        private sealed class TyVaryant
        {
            public string Barkod;

            public int Stok;

            public decimal Fiyat;
        }

        /// <summary>
        /// Result of an archive-type call: an optional batch id or error text, plus flags that
        /// callers check.
        /// </summary>
        private sealed class TyArsivCevabi
        {
            public string BatchId;

            public string Hata;

            public bool Kesin;

            public bool TakipYok;

            public bool Yetki;

            public bool OncekiBelirsiz;
        }

        /// <summary>
        /// Raw GET result: numeric status code, response body and error text.
        /// </summary>
        private sealed class TyGetCevabi
        {
            public int Kod;

            public string Govde;

            public string Hata;
        }

        private sealed class TyGonderimCevabi
        {
            public string BatchId;

            public string Hata;

            public bool Yetki;

            public bool DegerleDogrula;
        }

        /// <summary>
        /// Store credentials and identity. ApiKey and ApiSecret are internal, so code outside the
        /// assembly cannot read them.
        /// </summary>
        public sealed class TyMagazaKaydi
        {
            public string Adi;

            public string SellerId;

            internal string ApiKey;

            internal string ApiSecret;

            /// <summary>
            /// Bracketed name and seller id. For example, Adi "Shop" and SellerId "123" give
            /// "[Shop, 123]".
            /// </summary>
            public string DbAnahtari => "[" + Adi + ", " + SellerId + "]";

            /// <summary>
            /// Returns the name with the seller id in parentheses, such as "Shop (123)".
            /// </summary>
            public override string ToString()
            {
                return Adi + " (" + SellerId + ")";
            }
        }

        /// <summary>
        /// One inventory line that puts the store's values (Ty*) beside the target values (Hedef*).
        /// Hedef and Ty keep the source objects, and StokFarkli and FiyatFarkli hold the result of
        /// the comparison.
        /// </summary>
        public sealed class TyEnvanterSatiri
        {
            public string Barkod;

            public string ContentId;

            public string ProductMainId;

            public string StockCode;

            public int? TyStok;

            public decimal? TyFiyat;

            public decimal? TyListe;

            public string TyDurum;

            public bool Bagli;

            public string Tedarikci;

            public string UrunKodu;

            public string Ad;

            public int? HedefStok;

            public decimal? HedefFiyat;

            public decimal? HedefListe;

            public string SifirlamaSebebi;

            public bool StokFarkli;

            public bool FiyatFarkli;

            internal TyHedef Hedef;

            internal TrendyolEsitlemeDb.EnvanterSatiri Ty;
        }

        /// <summary>
        /// Data for the inventory screen: read status, counts, rows, and the list of missing
        /// products with a warning text.
        /// </summary>
        public sealed class TyEnvanterEkranVerisi
        {
            public bool Eksik;

            public bool YetkiHatasi;

            public string Hata;

            public int OkunanIcerik;

            public int ToplamIcerik;

            public int BagliSayisi;

            public int OzelDurumSayisi;

            public List<TyEnvanterSatiri> Satirlar = new List<TyEnvanterSatiri>();

            public bool EksiklerHazir;

            public List<EksikUrun> Eksikler = new List<EksikUrun>();

            public string EksikUyarisi;
        }

        public sealed class TyEkranGonderimi
        {
            public string Calistirma;

            public int Gonderilen;

            public int Atlanan;

            /// <summary>
            /// Both sets ignore case, so one product code sent in different casing is counted once.
            /// </summary>
            public HashSet<string> StokGidenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public HashSet<string> FiyatGidenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public sealed class EksikUrun
        {
            public string Tedarikci;

            public string UrunKodu;

            public string Ad;

            public string Not;

            public List<string> Kodlar = new List<string>();

            public int VaryantSayisi;

            public int Stok;

            public decimal? Fiyat;
        }

        /// <summary>
        /// Per-product outcome of a bulk send, with Basarili and Bekliyor separating success from a
        /// result that is still pending.
        /// </summary>
        public sealed class TopluGonderimSonucu
        {
            public string UrunKodu;

            public string Durum;

            public string Mesaj;

            public bool Basarili;

            public bool Bekliyor;
        }

        private sealed class TopluKalem
        {
            public string Kod;

            public string Durum;

            public string Sebep;
        }

        /// <summary>
        /// One comparison line with two parallel sets of stock, price and list price (Biz* and
        /// Py*), plus flags for what will be sent and the outcome.
        /// </summary>
        public sealed class SfSatir
        {
            public string Kod;

            public string KaynakKod;

            public bool Varyant;

            public int? BizStok;

            public decimal? BizFiyat;

            public decimal? BizListe;

            public string BizNot;

            public bool PyBulundu;

            public string PyKaynak;

            public int? PyStok;

            public decimal? PyFiyat;

            public decimal? PyListe;

            public string PyDurum;

            public bool StokGidecek;

            public bool FiyatGidecek;

            public string Sonuc;

            public string Mesaj;
        }

        public sealed class SfSonuc
        {
            public string Hata;

            public List<SfSatir> Satirlar = new List<SfSatir>();
        }

        /// <summary>
        /// Disk usage text, hint and colour, together with a minimum free byte count.
        /// </summary>
        private sealed class DiskOlcum
        {
            public string Satir;

            public string Ipucu;

            public Color Renk;

            public long EnAzBosBayt;
        }

        /// <summary>
        /// Counters for one send run, split by preparation, sending, queue outcome and the reason a
        /// product was skipped.
        /// </summary>
        private sealed class TrendruumGonderimSayaci
        {
            public int HazirlananUrun;

            public int HazirlananSku;

            public int ParcaGonderilen;

            public int ParcaHatali;

            public int KuyrugaAlinan;

            public int IstekteReddedilen;

            public int Basarili;

            public int Basarisiz;

            public int FiyatKontrolu;

            public int Belirsiz;

            public int SonucuBekleyen;

            public int AciklamaYok;

            public int GorselYok;

            public int KarYok;

            public int KategoriYok;

            public int MarkaYok;
        }

        private sealed class TrendruumGuncellemeSayaci
        {
            public int Gonderilen;

            public int Uygulanan;

            public int Bulunamayan;

            public int Inceleme;

            public int Hatali;

            public int YazilanHata;
        }

        /// <summary>
        /// Buffered row for trr_hedef. Anahtar is the normalized barcode used as the key, and Fiyat
        /// is invariant text or null.
        /// </summary>
        private sealed class TrrHedefKaydi
        {
            public string Anahtar;

            public string Barkod;

            public int Stok;

            public string Fiyat;
        }

        /// <summary>
        /// Disk-backed, ordered, deduplicated list of target barcodes for one store. Records are
        /// buffered in memory, upserted in batches, and read back in the order they were first
        /// added.
        /// </summary>
        private sealed class TrrHedefTablosu : IDisposable
        {
            private const int TamponBoyutu = 500;

            private readonly string _magaza;

            private readonly SQLiteConnection _conn;

            /// <summary>
            /// Runs across every flush and is never reset while the object is alive, so each
            /// buffered record gets a larger sira than any earlier one.
            /// </summary>
            private long _sira;

            private readonly List<TrrHedefKaydi> _tampon = new List<TrrHedefKaydi>();

            /// <summary>
            /// Opens a dedicated connection, runs the schema script, then deletes this store's
            /// earlier rows so each instance starts empty. If any step fails, the connection is
            /// disposed before rethrowing, so a failed constructor leaves no open connection.
            /// </summary>
            public TrrHedefTablosu(string magaza)
            {
                _magaza = magaza;
                _conn = new SQLiteConnection(TrrKarsilastirmaDb);
                _conn.Open();
                try
                {
                    using (SQLiteCommand sQLiteCommand = new SQLiteCommand(TrrHedefSemasi, _conn))
                    {
                        sQLiteCommand.ExecuteNonQuery();
                    }
                    Sil();
                }
                catch
                {
                    _conn.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Ignores blank or whitespace barcodes. The key is trimmed and upper-cased
            /// invariantly, so " ab12 " gets key "AB12" while the raw barcode is kept as given.
            /// Reaching 500 buffered records triggers a flush.
            /// </summary>
            public void Ekle(string barkod, int stok, decimal? fiyat)
            {
                if (!string.IsNullOrWhiteSpace(barkod))
                {
                    _tampon.Add(new TrrHedefKaydi
                    {
                        Anahtar = barkod.Trim().ToUpperInvariant(),
                        Barkod = barkod,
                        Stok = stok,
                        Fiyat = (fiyat.HasValue ? fiyat.Value.ToString(CultureInfo.InvariantCulture) : null)
                    });
                    if (_tampon.Count >= 500)
                    {
                        Bosalt();
                    }
                }
            }

            /// <summary>
            /// Writes the whole buffer in one transaction. The buffer is cleared only after Commit,
            /// so if an insert throws, the transaction rolls back and the records stay buffered.
            /// </summary>
            public void Bosalt()
            {
                if (_tampon.Count != 0)
                {
                    using (SQLiteTransaction sQLiteTransaction = _conn.BeginTransaction())
                    {
                        using SQLiteCommand sQLiteCommand = new SQLiteCommand("\nINSERT INTO trr_hedef (magaza, anahtar, sira, barkod, stok, fiyat)\nVALUES (@m, @a, @s, @b, @st, @f)\nON CONFLICT (magaza, anahtar) DO UPDATE SET barkod = excluded.barkod, stok = excluded.stok, fiyat = excluded.fiyat;", _conn, sQLiteTransaction);
                        sQLiteCommand.Parameters.AddWithValue("@m", _magaza);
                        SQLiteParameter val = sQLiteCommand.Parameters.Add("@a", DbType.String);
                        SQLiteParameter val2 = sQLiteCommand.Parameters.Add("@s", DbType.Int64);
                        SQLiteParameter val3 = sQLiteCommand.Parameters.Add("@b", DbType.String);
                        SQLiteParameter val4 = sQLiteCommand.Parameters.Add("@st", DbType.Int32);
                        SQLiteParameter val5 = sQLiteCommand.Parameters.Add("@f", DbType.String);
                        foreach (TrrHedefKaydi item in _tampon)
                        {
                            val.Value = item.Anahtar;
                            SQLiteParameter val6 = val2;
                            TrrHedefTablosu trrHedefTablosu = this;
                            // sira is taken before the increment, so numbering starts at 0. An
                            // upsert that updates an existing row still uses up a number, which
                            // only leaves gaps in the order.
                            long sira = trrHedefTablosu._sira;
                            trrHedefTablosu._sira = sira + 1;
                            val6.Value = sira;
                            val3.Value = item.Barkod;
                            val4.Value = item.Stok;
                            SQLiteParameter obj = val5;
                            object value = item.Fiyat;
                            if (value == null)
                            {
                                value = DBNull.Value;
                            }
                            // A missing price is written as SQL NULL rather than as an empty
                            // string.
                            obj.Value = value;
                            sQLiteCommand.ExecuteNonQuery();
                        }
                        sQLiteTransaction.Commit();
                    }
                    _tampon.Clear();
                }
            }

            /// <summary>
            /// Flushes first so that buffered records are included, then calls islem once per
            /// stored row of this store in sira order. A NULL stock is passed as 0, and a NULL
            /// barcode or price as null. Price arrives as the stored text.
            /// </summary>
            public void SirayliOku(Action<string, int, string> islem)
            {
                Bosalt();
                using SQLiteCommand sQLiteCommand = new SQLiteCommand("SELECT barkod, stok, fiyat FROM trr_hedef WHERE magaza = @m ORDER BY sira", _conn);
                sQLiteCommand.Parameters.AddWithValue("@m", _magaza);
                using SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader();
                while (sQLiteDataReader.Read())
                {
                    string arg = (sQLiteDataReader.IsDBNull(0) ? null : Convert.ToString(sQLiteDataReader.GetValue(0), CultureInfo.InvariantCulture));
                    int arg2 = (sQLiteDataReader.IsDBNull(1) ? 0 : Convert.ToInt32(sQLiteDataReader.GetValue(1), CultureInfo.InvariantCulture));
                    string arg3 = (sQLiteDataReader.IsDBNull(2) ? null : Convert.ToString(sQLiteDataReader.GetValue(2), CultureInfo.InvariantCulture));
                    islem(arg, arg2, arg3);
                }
            }

            /// <summary>
            /// Deletes only this store's rows, so other stores' rows in trr_hedef are left as they
            /// are.
            /// </summary>
            private void Sil()
            {
                using SQLiteCommand sQLiteCommand = new SQLiteCommand("DELETE FROM trr_hedef WHERE magaza = @m", _conn);
                sQLiteCommand.Parameters.AddWithValue("@m", _magaza);
                sQLiteCommand.ExecuteNonQuery();
            }

            /// <summary>
            /// Drops the buffer without writing it, then removes this store's rows. Cleanup errors
            /// are swallowed so that the connection is always disposed.
            /// </summary>
            public void Dispose()
            {
                _tampon.Clear();
                try
                {
                    Sil();
                }
                catch
                {
                }
                _conn.Dispose();
            }
        }

        /// <summary>
        /// Comparison tally: barcodes with no listing, with matching values, and with different
        /// values.
        /// </summary>
        private sealed class TrrKarsilastirmaSayaci
        {
            public int IlaniYok;

            public int Ayni;

            public int Farkli;
        }

        /// <summary>
        /// Looks up and updates rows in trr_ilan for one store through its own connection. The
        /// select command is prepared once, and the store parameter is fixed in the constructor.
        /// </summary>
        private sealed class TrrIlanSorgu : IDisposable
        {
            private readonly SQLiteConnection _conn;

            private readonly SQLiteCommand _cmd;

            private readonly SQLiteParameter _barkod;

            public TrrIlanSorgu(string magaza)
            {
                _conn = new SQLiteConnection(TrrKarsilastirmaDb);
                _conn.Open();
                _cmd = new SQLiteCommand("SELECT stok, fiyat FROM trr_ilan WHERE magaza = @m AND barkod = @b LIMIT 1", _conn);
                _cmd.Parameters.AddWithValue("@m", magaza);
                _barkod = _cmd.Parameters.Add("@b", DbType.String);
            }

            /// <summary>
            /// Returns false for a blank barcode or when no row matches, and the outputs are then
            /// 0. The barcode is trimmed but its case is left as is, unlike the upper-cased key
            /// that TrrHedefTablosu builds. Only the first matching row is read, and NULL columns
            /// give 0.
            /// </summary>
            public bool Bul(string barkod, out int stok, out decimal fiyat)
            {
                stok = 0;
                fiyat = 0m;
                if (string.IsNullOrWhiteSpace(barkod))
                {
                    return false;
                }
                _barkod.Value = barkod.Trim();
                using SQLiteDataReader sQLiteDataReader = _cmd.ExecuteReader();
                if (!sQLiteDataReader.Read())
                {
                    return false;
                }
                stok = (sQLiteDataReader.IsDBNull(0) ? 0 : Convert.ToInt32(sQLiteDataReader.GetValue(0), CultureInfo.InvariantCulture));
                fiyat = ((sQLiteDataReader.IsDBNull(1) ? 0m : Convert.ToDecimal(sQLiteDataReader.GetValue(1), CultureInfo.InvariantCulture)));
                return true;
            }

            public void StokYaz(string barkod, int stok)
            {
                Yaz("UPDATE trr_ilan SET stok = @d WHERE magaza = @m AND barkod = @b", barkod, stok);
            }

            public void FiyatYaz(string barkod, decimal fiyat)
            {
                // The price is converted to double, so it is bound as a floating-point value
                // rather than as decimal text.
                Yaz("UPDATE trr_ilan SET fiyat = @d WHERE magaza = @m AND barkod = @b", barkod, (double)fiyat);
            }

            private void Yaz(string sql, string barkod, object deger)
            {
                if (!string.IsNullOrWhiteSpace(barkod))
                {
                    using SQLiteCommand sQLiteCommand = new SQLiteCommand(sql, _conn);
                    sQLiteCommand.Parameters.AddWithValue("@d", deger);
                    sQLiteCommand.Parameters.AddWithValue("@m", _cmd.Parameters["@m"].Value);
                    sQLiteCommand.Parameters.AddWithValue("@b", barkod.Trim());
                    sQLiteCommand.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Disposes the prepared command before the connection it belongs to.
            /// </summary>
            public void Dispose()
            {
                _cmd.Dispose();
                _conn.Dispose();
            }
        }
    }
}
