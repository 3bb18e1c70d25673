using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // ==============================================================
    // VERİ MODELİ
    // ==============================================================

    internal sealed class WebBotAyar
    {
        public string KaynakAdi = "";                              // ağaç/kolon adı
        public List<string> ListeSayfalari = new List<string>();   // kategori/liste URL'leri
        public string LinkSecici = "";                             // listedeki ürün linki CSS'i
        public string SonrakiSecici = "";                          // "sonraki sayfa" linki CSS'i
        public bool SayfalamaYok;
        public Dictionary<string, string> AlanSecicileri = new Dictionary<string, string>(); // alan adı -> CSS
        public List<string> ElleSecilenler = new List<string>();   // elle seçilen alanların sırası
        public string OrnekUrunLinki = "";                         // örnek ürün sayfası linki
        public List<string> UrunLinkleri = new List<string>();     // el ile eklenen URL'ler
        public string KdvOrani = "20";
        public int VarsayilanStok = 1;
        public string ParaBirimi = "TL";
        public int BeklemeSaniye = 5;
        public int TaramaAraligiSaat = 6;
        /// <summary>
        /// Copies AlanSecicileri so the stored map is left unchanged, then adds an "__elle" key
        /// that overwrites any field of that name. The manual list is comma-joined in order, so
        /// ["Fiyat","Stok"] becomes "__elle":"Fiyat,Stok". Null collections are written as empty.
        /// </summary>
        public string SeciciJson()
        {
            // alan=css eşlemeleri + "__elle" anahtarında elle seçilenler
            return JsonConvert.SerializeObject(new Dictionary<string, string>(AlanSecicileri ?? new Dictionary<string, string>()) { ["__elle"] = string.Join(",", ElleSecilenler ?? new List<string>()) });
        }
    }

    internal sealed class WebBotKaynakOzeti
    {
        /// <summary>
        /// These strings have no initializers, so they start as null, unlike the fields in
        /// WebBotAyar and WebBotSayfaVerisi, which start as empty strings.
        /// </summary>
        public string KaynakAdi, Site, SonListe, SonTarama, Durum;
        public bool Aktif;
        public int LinkSayisi, UrunSayisi, HataSayisi, Bekleyen;
    }

    internal sealed class WebBotLink
    {
        public long Id;
        public string KaynakAdi;
        public string Link;
        public string UrunKodu;
        public string KategoriIpucu;
        public int ArdisikHata;
    }

    /// <summary>Bir sayfadan çekilen ham alanlar.</summary>
    internal sealed class WebBotSayfaVerisi
    {
        public string Ad = "";
        /// <summary>
        /// Null means no price was set, which keeps it apart from a price of zero.
        /// </summary>
        public decimal? Fiyat;
        public string FiyatMetni = "";
        public string SiteParaBirimi = "";
        public Dictionary<string, string> OtoSeciciler = new Dictionary<string, string>(); // otomatik alan adı -> seçici
        public List<string> SecicideYok = new List<string>();
        public string Aciklama = "";
        public List<string> Resimler = new List<string>();
        /// <summary>
        /// Null means stock is unknown, as distinct from false (out of stock). StokSayi is also
        /// nullable, so a count may be missing even when this is set.
        /// </summary>
        public bool? StoktaVar;
        public int? StokSayi;
        public int AdetSiniri;      // adet üst sınırı (0=yok)
        public string StokAciklama = "";
        public string StokKaynagi = "";   // stokun nereden geldiği
        public string StokOtoSecici = "";      // stok sayısını taşıyan öğenin CSS seçicisi
        public string StokOtoMetni = "";       // öğenin metni
        public string BaslayanFiyat = "";
        /// <summary>
        /// Each of these fields has its own initializer, so none of them starts as null.
        /// </summary>
        public string Kategori = "", Marka = "", Sku = "", Gtin = "", Baslik = "", Kanonik = "";
        public bool Liste;                 // liste sayfası
        public bool UrunIsareti;           // sayfa ürün sayfasına benziyor mu
        public bool Engel;                 // captcha/erişim engeli
        public int KartSayisi;
        public bool SatistaDegil;
        public Dictionary<string, string> Kaynak = new Dictionary<string, string>(); // alan → çekildiği CSS
    }
}
