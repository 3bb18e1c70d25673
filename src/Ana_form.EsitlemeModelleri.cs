/*
 * Defines the data shapes and small SQLite helpers behind the form's marketplace sync.
 * Newtonsoft-attributed classes map the JSON bodies for sending SKUs and for paging task details,
 * and plain classes carry counters, plans and per-item results between sync steps. For listings,
 * TyIlanYazici writes pages of rows into ty_ilan, ty_icerik and ty_token for one store, committing
 * one transaction per page. TyIlanKoleksiyonu reports a fixed count and re-reads those rows from
 * storage each time it is enumerated. TySonucTamponu batches result rows 1000 at a time, and
 * TyGeciciHedefDb batches target rows 500 at a time into ty_hedef with a running sequence number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OpenAI.Chat;
using Opencart_Pazaryeri_Entegrasyonu.Properties;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using DriveFile = Google.Apis.Drive.v3.Data.File;
using DriveFileList = Google.Apis.Drive.v3.Data.FileList;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        private sealed partial class N11SkuItem
        {
            /// <summary>
            /// Serialized as "quantity". The JSON names come from these attributes, so renaming a
            /// C# property leaves the wire format unchanged.
            /// </summary>
            [JsonProperty("quantity")]
            public int Quantity { get; set; }

            [JsonProperty("salePrice")]
            public decimal SalePrice { get; set; }

            [JsonProperty("listPrice")]
            public decimal ListPrice { get; set; }

            [JsonProperty("vatRate")]
            public int VatRate { get; set; }

            /// <summary>
            /// Starts as an empty list rather than null, so code can add images straight away and
            /// the body carries [] when no image is added.
            /// </summary>
            [JsonProperty("images")]
            public List<N11ImageItem> Images { get; set; } = new List<N11ImageItem>();

            /// <summary>
            /// Starts as an empty list like Images, so the body carries [] when there are no
            /// attributes.
            /// </summary>
            [JsonProperty("attributes")]
            public List<N11AttributeItem> Attributes { get; set; } = new List<N11AttributeItem>();
        }

        private sealed class N11ImageItem
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("order")]
            public int Order { get; set; }
        }

        private sealed class N11AttributeItem
        {
            [JsonProperty("id")]
            public long Id { get; set; }

            /// <summary>
            /// Nullable, so an attribute can be sent without a value id, for example when only
            /// CustomValue is filled in.
            /// </summary>
            [JsonProperty("valueId")]
            public long? ValueId { get; set; }

            [JsonProperty("customValue")]
            public string CustomValue { get; set; }
        }

        /// <summary>
        /// Carries the outcome of one send. It has no JSON attributes, so it is built in code
        /// rather than deserialized. TaskId is kept as text, while the task-detail request takes it
        /// as a long.
        /// </summary>
        private sealed class N11SendResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string TaskId { get; set; }
        }

        /// <summary>
        /// Serializes to {"taskId":…, "pageable":{"page":…, "size":…}}, which asks for one page of
        /// a task's SKU results.
        /// </summary>
        private sealed class N11TaskDetailPageRequest
        {
            [JsonProperty("taskId")]
            public long TaskId { get; set; }

            [JsonProperty("pageable")]
            public N11TaskPageable Pageable { get; set; }
        }

        private sealed class N11TaskPageable
        {
            [JsonProperty("page")]
            public int Page { get; set; }

            [JsonProperty("size")]
            public int Size { get; set; }
        }

        private sealed class N11TaskDetailsResponse
        {
            [JsonProperty("taskId")]
            public long TaskId { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Holds the paged SKU block. It stays null when the response has no "skus" object, so
            /// readers must check it before reaching Content.
            /// </summary>
            [JsonProperty("skus")]
            public N11TaskSkuContainer Skus { get; set; }
        }

        private sealed class N11TaskSkuContainer
        {
            [JsonProperty("content")]
            public List<N11TaskSkuContent> Content { get; set; } = new List<N11TaskSkuContent>();
        }

        private sealed class N11TaskSkuContent
        {
            [JsonProperty("id")]
            public long Id { get; set; }

            [JsonProperty("taskId")]
            public long TaskId { get; set; }

            [JsonProperty("itemCode")]
            public string ItemCode { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Rejection reasons given on the item itself. Further reasons can sit under
            /// Sku.Reasons, so a full message has to read both lists.
            /// </summary>
            [JsonProperty("reasons")]
            public List<string> Reasons { get; set; } = new List<string>();

            [JsonProperty("sku")]
            public N11TaskSkuInner Sku { get; set; }
        }

        private sealed class N11TaskSkuInner
        {
            [JsonProperty("reasons")]
            public List<string> Reasons { get; set; } = new List<string>();
        }

        /// <summary>
        /// Has the same four fields as N11MagazaInfo.
        /// </summary>
        private sealed class N11MagazaMenuTag
        {
            public string MagazaAdi { get; set; }
            public string MagazaId { get; set; }
            public string AppKey { get; set; }
            public string AppSecret { get; set; }
        }

        private sealed class N11MagazaInfo
        {
            public string MagazaAdi { get; set; }
            public string MagazaId { get; set; }
            public string AppKey { get; set; }
            public string AppSecret { get; set; }
        }

        private sealed class AmazonKatalogKarar
        {
            public string Durum;
            public string Asin;
            public string ProductType;
            public string KartAdi;
            public double Skor;
            public string Sebep;
        }

        private sealed class HbUrun
        {
            public string UrunKodu;
            public string Ad;
            public int Stok;
            public decimal Fiyat;
            public string KategoriYolu;
            public string Marka;
        }

        private sealed class HbKodAyari
        {
            public string RastgeleTip;
            public bool VaryantDegistir;
            /// <summary>
            /// OnKod and ArkaKod default to an empty string instead of null, so string methods can
            /// be called on them without a null check.
            /// </summary>
            public string OnKod = "";
            public string ArkaKod = "";
        }

        public sealed class HbEsitlemeKarari
        {
            public bool Atlandi;
            public List<KeyValuePair<string, int>> StokListesi = new List<KeyValuePair<string, int>>();
            public List<KeyValuePair<string, decimal>> FiyatListesi = new List<KeyValuePair<string, decimal>>();
            /// <summary>
            /// Unlike the two lists above, this has no initializer and stays null until a caller
            /// assigns it.
            /// </summary>
            public Dictionary<string, HbBizimUrun> Hedefler;
            public int Bagli;
            public int KilitliAtlanan;
            public int Sifirlanacak;
            public int BaskaTedarikci;
        }

        public sealed class HbGonderimSonucu
        {
            public string Sku;
            public bool Basarili;
            public string Durum;
            public string Mesaj;
            public string UploadId;
            public string Uc;
        }

        public sealed class HbBizimUrun
        {
            public string Tedarikci;
            public string UrunKodu;
            public string Sku;
            public string Ad;
            public int HedefStok;
            public decimal? HedefFiyat;
            public bool Varyant;
            public string AnaKod;
            public string VaryantBarkodu;
            public string Not;
        }

        private sealed class HbVaryant
        {
            public string Barkod;
            public int Stok;
            public decimal Fiyat;
        }

        /// <summary>
        /// Disposing releases the owned HttpClient and clears the field, so a second Dispose call
        /// does nothing.
        /// </summary>
        private sealed class HbOrtakBarkodDurumu : IDisposable
        {
            public HttpClient Http;
            public int Sorulan;
            public int ArdArdaHata;
            public int Cozulen, Sifirlanan, Dokunulmayan;

            public void Dispose()
            {
                Http?.Dispose();
                Http = null;
            }
        }

        private sealed class HbYzPlan
        {
            public string Sku;
            public string Tedarikci;
            public string AnaKod;
            public string Neden;
            public List<string> Degisiklikler = new List<string>();
            /// <summary>
            /// Uses ordinal comparison, so keys are case-sensitive and are not affected by culture
            /// rules.
            /// </summary>
            public Dictionary<string, object> Ek = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private sealed class HbKategoriOzelligi
        {
            public string Id;
            public string Ad;
            public string Tip;
            public List<string> Degerler;
        }

        private sealed class N11Hedef
        {
            public string StokKodu;
            public string Tedarikci;
            public string UrunKodu;
            public bool Varyant;
            public string AnaKod;
            public int Stok;
            public decimal? Satis;
            public decimal? Liste;
        }

        private sealed class N11FarkOzeti
        {
            public int Eslesen;
            public int Guncel;
            public int Farkli;
            public int StokFarki;
            public int FiyatFarki;
            public int Sifirlanacak;
            public int CakismaCozulen;
            public int CakismaSifirlanan;
        }

        private sealed class N11HedefSayaci
        {
            public int Okunan;
            public int IlaniOlan;
            public int KarOraniYok;
            public readonly List<string> KarOraniYokOrnek = new List<string>();
            public readonly List<string> OrnekKodlar = new List<string>();
        }

        private sealed class PzHedefSayaci
        {
            public int Okunan;
            public int IlaniOlan;
            public int FiyatYok;
            public readonly List<string> FiyatYokOrnek = new List<string>();
            public readonly List<string> OrnekKodlar = new List<string>();
        }

        private sealed class CsHedefSayaci
        {
            public int Okunan;
            public int IlaniOlan;
            public int KarOraniYok;
            public readonly List<string> KarOraniYokOrnek = new List<string>();
            public readonly List<string> OrnekKodlar = new List<string>();
        }

        private sealed class CsIlanSonucu
        {
            public bool Tamam;
            public int Okunan;
            public string Sebep;
            /// <summary>
            /// Starts at -1, which keeps a total that was never set apart from a real total of 0.
            /// </summary>
            public long Toplam = -1L;
        }

        private sealed class IdxHedefSayaci
        {
            public int Okunan;
            public int IlaniOlan;
            public int KarOraniYok;
            public readonly List<string> KarOraniYokOrnek = new List<string>();
            public readonly List<string> OrnekKodlar = new List<string>();
        }

        private sealed class IdxIlanSonucu
        {
            public bool Tamam;
            public int Okunan;
            public string Sebep;
            /// <summary>
            /// Starts at -1, with the same meaning as in CsIlanSonucu.
            /// </summary>
            public long Toplam = -1L;
        }

        public sealed class HbTerminSonucu
        {
            public string Durduruldu;
            public int Gonderilmeyen;
            public List<HbGonderimSonucu> Sonuclar = new List<HbGonderimSonucu>();
        }

        /// <summary>Kapatılıp silinecek ilanın türü.</summary>
        private enum HbKapatSilTur { Varyantsiz, Varyant, AnaKod }

        /// <summary>
        /// Holds the state of one listing that may be closed and deleted. The flags record what was
        /// seen and done for it, and SonHata keeps the last error text.
        /// </summary>
        private sealed class HbKapatSilAday
        {
            public string Sku;
            public string HbSku;
            public string UrunKodu;
            public HbKapatSilTur Tur;
            public bool Satista;
            public bool IlkSatista;
            public bool Kilitli;
            public bool Dondurulmus;
            public bool Askida;
            public bool Silindi;
            public bool SonSilme2xx;
            public bool OzelKarakter;
            public bool Virgul;
            public string SonHata;
        }

        private sealed class HbKapatSilPlan
        {
            public string MerchantId;
            public string ServisAnahtari;
            public string MagazaAdi;
            public string Tedarikci;
            public string Magaza;
            public int ToplamUrun;
            public int VaryantliUrun;
            public int VaryantSayisi;
            public int EnvanterIlan;
            public string Hata;
            public List<HbKapatSilAday> Adaylar = new List<HbKapatSilAday>();
        }

        private sealed class HbKapatSilDurum
        {
            public int KapatIstek;
            public int SilIstek;
            public int SorguIstek;
            public int ListeCekim;
            public int YapilanTur;
            public string YetkiHatasi;
            public string Durduruldu;
            public DateTime Bitis;
            /// <summary>
            /// Set when the object is created. Bitis keeps its default value until a caller assigns
            /// it.
            /// </summary>
            public DateTime Baslangic = DateTime.Now;
        }

        private sealed class TyKararSonucu
        {
            public int AnaKodFarkli;
            public int BaskaTedarikci;
            public readonly List<TyGidecek> Gidecek = new List<TyGidecek>();
            public readonly List<string> AnaKodOrnek = new List<string>();
        }

        /// <summary>
        /// A read-only view of one store's stored listings. Count returns the number given to the
        /// constructor without counting anything. Every enumeration calls TyIlanlariOku again, so
        /// the rows are streamed from storage rather than kept in memory.
        /// </summary>
        private sealed class TyIlanKoleksiyonu : ICollection<TrendyolEsitlemeDb.EnvanterSatiri>
        {
            private readonly string _magaza;
            private readonly int _sayi;

            public TyIlanKoleksiyonu(string magaza, int sayi)
            {
                _magaza = magaza;
                _sayi = sayi;
            }

            public int Count => _sayi;

            public bool IsReadOnly => true;

            /// <summary>
            /// Each mutating ICollection member and Contains throws, so the view only supports
            /// counting and enumerating.
            /// </summary>
            public void Add(TrendyolEsitlemeDb.EnvanterSatiri item) => throw new NotSupportedException();

            public void Clear() => throw new NotSupportedException();

            public bool Contains(TrendyolEsitlemeDb.EnvanterSatiri item) => throw new NotSupportedException();

            public bool Remove(TrendyolEsitlemeDb.EnvanterSatiri item) => throw new NotSupportedException();

            /// <summary>
            /// Copies the rows as they are enumerated. The array needs room from arrayIndex for
            /// every row actually read, which may differ from Count. If there is not enough room,
            /// the indexer throws IndexOutOfRangeException.
            /// </summary>
            public void CopyTo(TrendyolEsitlemeDb.EnvanterSatiri[] array, int arrayIndex)
            {
                foreach (var satir in this)
                    array[arrayIndex++] = satir;
            }

            public IEnumerator<TrendyolEsitlemeDb.EnvanterSatiri> GetEnumerator()
            {
                return TyIlanlariOku(_magaza).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Writes one store's listing rows through prepared commands on its own connection. The
        /// store parameter is bound once, and each insert only sets the remaining parameters.
        /// Callers wrap each page in SayfaBasla and SayfaBitir and must dispose the writer
        /// afterwards.
        /// </summary>
        private sealed class TyIlanYazici : IDisposable
        {
            private readonly SQLiteConnection _conn;
            private readonly SQLiteCommand _varMi;
            private readonly SQLiteCommand _ekle;
            private readonly SQLiteCommand _icerik;
            private readonly SQLiteCommand _token;
            private SQLiteTransaction _tx;

            /// <summary>
            /// Counts only inserts that affected a row. SatirEkle uses it to number rows, so the
            /// numbers stay consecutive starting at 1.
            /// </summary>
            public int SatirSayisi { get; private set; }
            public int IcerikSayisi { get; private set; }

            public TyIlanYazici(string magaza)
            {
                _conn = new SQLiteConnection(TyKarsilastirmaBaglanti);
                try
                {
                    _conn.Open();

                    _varMi = new SQLiteCommand("SELECT 1 FROM ty_ilan WHERE magaza = @m AND anahtar = @a LIMIT 1;", _conn);
                    _varMi.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    _varMi.Parameters.Add("@a", System.Data.DbType.String);

                    _ekle = new SQLiteCommand(
                        @"
INSERT INTO ty_ilan
    (magaza, anahtar, sira, barkod, content_id, product_main_id, stock_code, satis, liste, stok, ty_durum)
VALUES (@m, @a, @s, @b, @c, @p, @k, @sf, @lf, @st, @d);",
                        _conn);
                    _ekle.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    _ekle.Parameters.Add("@a", System.Data.DbType.String);
                    _ekle.Parameters.Add("@s", System.Data.DbType.Int64);
                    _ekle.Parameters.Add("@b", System.Data.DbType.String);
                    _ekle.Parameters.Add("@c", System.Data.DbType.String);
                    _ekle.Parameters.Add("@p", System.Data.DbType.String);
                    _ekle.Parameters.Add("@k", System.Data.DbType.String);
                    _ekle.Parameters.Add("@sf", System.Data.DbType.String);
                    _ekle.Parameters.Add("@lf", System.Data.DbType.String);
                    _ekle.Parameters.Add("@st", System.Data.DbType.Int32);
                    _ekle.Parameters.Add("@d", System.Data.DbType.String);

                    _icerik = new SQLiteCommand("INSERT OR IGNORE INTO ty_icerik (magaza, anahtar) VALUES (@m, @a);", _conn);
                    _icerik.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    _icerik.Parameters.Add("@a", System.Data.DbType.String);

                    _token = new SQLiteCommand("INSERT OR IGNORE INTO ty_token (magaza, token) VALUES (@m, @t);", _conn);
                    _token.Parameters.Add("@m", System.Data.DbType.String).Value = magaza;
                    _token.Parameters.Add("@t", System.Data.DbType.String);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Commits any page still open before starting a new transaction, so one page's rows
            /// never mix with the next page's. The three row commands are enlisted in that
            /// transaction.
            /// </summary>
            public void SayfaBasla()
            {
                SayfaBitir();
                _tx = _conn.BeginTransaction();
                _varMi.Transaction = _tx;
                _ekle.Transaction = _tx;
                _icerik.Transaction = _tx;
            }

            /// <summary>
            /// Does nothing when no page is open. The field is cleared before Commit, so if the
            /// commit throws, the writer is not left pointing at a dead transaction, and finally
            /// still disposes it.
            /// </summary>
            public void SayfaBitir()
            {
                if (_tx == null) return;
                var tx = _tx;
                _tx = null;
                _varMi.Transaction = null;
                _ekle.Transaction = null;
                _icerik.Transaction = null;
                try { tx.Commit(); }
                finally { tx.Dispose(); }
            }

            /// <summary>
            /// Looks the barcode up by its TyAnahtar key among this store's rows and returns true
            /// if any row exists.
            /// </summary>
            public bool BarkodVar(string barkod)
            {
                _varMi.Parameters["@a"].Value = TyAnahtar(barkod);
                return _varMi.ExecuteScalar() != null;
            }

            /// <summary>
            /// With INSERT OR IGNORE, an ignored insert reports 0 affected rows. In that case this
            /// returns false and IcerikSayisi does not change, so the counter only counts new
            /// entries.
            /// </summary>
            public bool IcerikEkle(string anahtar)
            {
                _icerik.Parameters["@a"].Value = TyAnahtar(anahtar);
                if (_icerik.ExecuteNonQuery() <= 0) return false;
                IcerikSayisi++;
                return true;
            }

            /// <summary>
            /// The row gets sequence number SatirSayisi + 1, so with 4 rows already written the
            /// next row is stored with sira 5. Null text and null stock are stored as DBNull, and
            /// prices are converted through TyYalinDb into string parameters.
            /// </summary>
            public bool SatirEkle(TrendyolEsitlemeDb.EnvanterSatiri s)
            {
                _ekle.Parameters["@a"].Value = TyAnahtar(s.Barkod);
                _ekle.Parameters["@s"].Value = SatirSayisi + 1L;
                _ekle.Parameters["@b"].Value = s.Barkod;
                _ekle.Parameters["@c"].Value = (object)s.ContentId ?? DBNull.Value;
                _ekle.Parameters["@p"].Value = (object)s.ProductMainId ?? DBNull.Value;
                _ekle.Parameters["@k"].Value = (object)s.StockCode ?? DBNull.Value;
                _ekle.Parameters["@sf"].Value = TyYalinDb(s.SatisFiyati);
                _ekle.Parameters["@lf"].Value = TyYalinDb(s.ListeFiyati);
                _ekle.Parameters["@st"].Value = s.Stok.HasValue ? (object)s.Stok.Value : DBNull.Value;
                _ekle.Parameters["@d"].Value = (object)s.TyDurum ?? DBNull.Value;
                if (_ekle.ExecuteNonQuery() <= 0) return false;
                SatirSayisi++;
                return true;
            }

            /// <summary>
            /// Returns true only when the token was actually added. An ignored insert returns
            /// false.
            /// </summary>
            public bool TokenEkle(string token)
            {
                _token.Parameters["@t"].Value = token;
                return _token.ExecuteNonQuery() > 0;
            }

            /// <summary>
            /// An open page is disposed without a commit, so under ADO.NET rules its uncommitted
            /// rows are discarded. Errors while disposing the transaction are ignored so the
            /// commands and connection are still released.
            /// </summary>
            public void Dispose()
            {
                if (_tx != null)
                {
                    try { _tx.Dispose(); } catch { }
                    _tx = null;
                }
                _varMi?.Dispose();
                _ekle?.Dispose();
                _icerik?.Dispose();
                _token?.Dispose();
                _conn?.Dispose();
            }
        }

        private sealed class TyAkisOkumasi
        {
            public int Satir;
            public bool Eksik;
            public bool YetkiHatasi;
            public string Hata;
            public int OkunanIcerik;
            public int ToplamIcerik = -1;
        }

        /// <summary>
        /// Collects result rows and writes them in batches. Because Ekle only writes once 1000 rows
        /// are waiting, callers must call Yaz at the end or up to 999 rows are never written.
        /// </summary>
        private sealed class TySonucTamponu
        {
            private readonly List<TrendyolEsitlemeDb.SonucSatiri> _satirlar = new List<TrendyolEsitlemeDb.SonucSatiri>();

            public void Ekle(TrendyolEsitlemeDb.SonucSatiri s)
            {
                _satirlar.Add(s);
                if (_satirlar.Count >= 1000) Yaz();
            }

            /// <summary>
            /// Empties the buffer only after SonucYaz returns. If the write throws, the rows stay
            /// buffered. An empty buffer writes nothing.
            /// </summary>
            public void Yaz()
            {
                if (_satirlar.Count == 0) return;
                TrendyolEsitlemeDb.SonucYaz(_satirlar);
                _satirlar.Clear();
            }
        }

        private sealed class TyYalinHedefOzeti
        {
            public int HedefSayisi;
            public readonly List<KeyValuePair<string, int>> Tedarikciler = new List<KeyValuePair<string, int>>();
        }

        private sealed partial class TyGeciciHedefDb : IDisposable
        {
            /// <summary>
            /// Target rows written by this instance are tagged with this store name, and Sil
            /// deletes rows by it.
            /// </summary>
            private readonly string _magaza;
            private readonly SQLiteConnection _conn;
            private SQLiteCommand _varyantOku, _yeniKodOku;
            /// <summary>
            /// The last sequence number written. It persists across batches so numbering continues:
            /// a first batch of 500 uses 1 to 500 and the next batch starts at 501.
            /// </summary>
            private long _sira;
            private readonly List<TyHedef> _bekleyen = new List<TyHedef>();

            /// <summary>
            /// The connection is opened here and is disposed if opening fails, so a failed
            /// constructor leaves no connection behind.
            /// </summary>
            public TyGeciciHedefDb(string magaza)
            {
                _magaza = magaza;
                _conn = new SQLiteConnection(TyKarsilastirmaBaglanti);
                try { _conn.Open(); } catch { _conn.Dispose(); throw; }
            }

            /// <summary>
            /// Flushes automatically once 500 targets are waiting. Anything below that stays in
            /// memory until HedefleriYaz is called.
            /// </summary>
            public void HedefEkle(TyHedef h)
            {
                _bekleyen.Add(h);
                if (_bekleyen.Count >= 500) HedefleriYaz();
            }

            /// <summary>
            /// Inserts every pending target in one transaction with a single reused command.
            /// Sequence numbers are counted in a local copy and saved to _sira only after Commit
            /// succeeds. If an insert or the commit throws, both _sira and the pending list stay
            /// unchanged. For example, with _sira at 500 and 3 pending targets, the rows get 501,
            /// 502 and 503, and _sira becomes 503.
            /// </summary>
            public void HedefleriYaz()
            {
                if (_bekleyen.Count == 0) return;
                var sira = _sira;
                using (var tx = _conn.BeginTransaction())
                using (var komut = new SQLiteCommand(
                    @"
INSERT INTO ty_hedef
    (magaza, sira, anahtar, barkod, tedarikci, urun_kodu, hedef_stok, hedef_fiyat, hedef_liste, sebep, ana_kod, varyant)
VALUES (@m, @s, @a, @b, @t, @u, @hs, @hf, @hl, @sb, @ak, @v);",
                    _conn, tx))
                {
                    komut.Parameters.Add("@m", System.Data.DbType.String).Value = _magaza;
                    var s = komut.Parameters.Add("@s", System.Data.DbType.Int64);
                    var a = komut.Parameters.Add("@a", System.Data.DbType.String);
                    var b = komut.Parameters.Add("@b", System.Data.DbType.String);
                    var t = komut.Parameters.Add("@t", System.Data.DbType.String);
                    var u = komut.Parameters.Add("@u", System.Data.DbType.String);
                    var hs = komut.Parameters.Add("@hs", System.Data.DbType.Int32);
                    var hf = komut.Parameters.Add("@hf", System.Data.DbType.String);
                    var hl = komut.Parameters.Add("@hl", System.Data.DbType.String);
                    var sb = komut.Parameters.Add("@sb", System.Data.DbType.String);
                    var ak = komut.Parameters.Add("@ak", System.Data.DbType.String);
                    var v = komut.Parameters.Add("@v", System.Data.DbType.Int32);
                    foreach (var h in _bekleyen)
                    {
                        sira++;
                        s.Value = sira;
                        a.Value = TyAnahtar(h.Barkod);
                        // A null barcode is stored as an empty string, while the other optional
                        // text columns store DBNull.
                        b.Value = h.Barkod ?? "";
                        t.Value = (object)h.Tedarikci ?? DBNull.Value;
                        u.Value = (object)h.UrunKodu ?? DBNull.Value;
                        hs.Value = h.HedefStok;
                        hf.Value = TyYalinDb(h.HedefFiyat);
                        hl.Value = TyYalinDb(h.HedefListe);
                        sb.Value = (object)h.SifirlamaSebebi ?? DBNull.Value;
                        ak.Value = (object)h.AnaKod ?? DBNull.Value;
                        // The flag is stored as 1 or 0 in an integer column.
                        v.Value = h.Varyant ? 1 : 0;
                        komut.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                _sira = sira;
                _bekleyen.Clear();
            }

            /// <summary>
            /// Deletes only this store's rows from the named table. The table name is joined into
            /// the SQL text, so callers must pass the exact table name.
            /// </summary>
            private void Sil(string tablo)
            {
                using (var komut = new SQLiteCommand("DELETE FROM " + tablo + " WHERE magaza = @m;", _conn))
                {
                    komut.Parameters.AddWithValue("@m", _magaza);
                    komut.ExecuteNonQuery();
                }
            }
        }
    }
}
