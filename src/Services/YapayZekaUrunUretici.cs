/*
 * Turns a manual product record into rewritten marketplace text through a chat-completion proxy,
 * and creates fresh EAN-13 barcodes checked against the local SQLite store. MetinUretAsync sends
 * one request for both name and description. DuzenlemeMetniUretAsync (fed by KaynakOlustur) asks
 * for one field at a time, optionally with a photo. In both, each reply is post-processed: brand
 * words are stripped and the name is checked word by word against the source name. If source words
 * are missing or the text repeats, one correction round trip is sent, and the first result is kept
 * if that round fails. All requests share one HttpClient and the IstekAsync / CevapAlAsync pair,
 * which retries once on transient failures; BarkodlarUret uses a shared random generator and one
 * query batch per round.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Manuel ürünler için yapay zekâ proxy'si üzerinden aynı ürüne ait yeni bir ürün adı
    /// ve açıklaması üretir; tek alanlık düzenleme metni ve benzersiz EAN-13 barkod da üretir.
    /// </summary>
    public static partial class YapayZekaUrunUretici
    {
        /// <summary>
        /// One client is shared by every request in the class, so connections are reused instead of
        /// opened per call.
        /// </summary>
        private static readonly HttpClient _http = YeniHttp();

        /// <summary>
        /// Shared cryptographic generator; Ean13Uret draws every barcode digit from it.
        /// </summary>
        private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();

        /// <summary>
        /// Builds the shared client once during static initialisation, so the protocol flag below
        /// is set before the first request goes out.
        /// </summary>
        private static HttpClient YeniHttp()
        {
            // .NET Framework'te TLS 1.2 varsayılan olarak açık değil.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A timeout surfaces as OperationCanceledException while the caller's token is still
            // uncancelled; the retry filters treat that case as transient rather than as user
            // cancellation.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        }

        /// <summary>
        /// Single endpoint for every request built in this class; IstekAsync posts each body here
        /// with the session token as a Bearer header.
        /// </summary>
        private const string ProxyUrl = "https://ai.normerex.example/v1/proxy";

        /// <summary>
        /// Operation label sent as islem_tipi for the combined name-and-description request in
        /// MetinUretAsync.
        /// </summary>
        private const string IslemTipi = "URUN_METIN_YENIDEN";

        /// <summary>
        /// Final name length limit applied by AdiTamamla; the 100 matches the limit written into
        /// both prompts.
        /// </summary>
        private const int AdUzunlugu = 100;

        /// <summary>
        /// WAL journal with a 15000 ms busy timeout lets the barcode lookup wait for a writer
        /// instead of failing at once when the database is locked.
        /// </summary>
        private const string Baglanti = "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        // ------------------------------------------------------------ metin üretimi

        private const string Sistem =
            @"Sen bir e-ticaret içerik editörüsün. Sana bir ürünün adı, kategorisi, açıklaması ve marka alanı verilecek. Aynı ürün için YENİ bir ürün adı ve YENİ bir açıklama yaz.
KURALLAR:
1) Ürünün KENDİ markasını ya da üreticisini KULLANMA. 'marka' alanı çoğu zaman yanlıştır (tedarikçi adı olabilir); markayı ürün adının içinden sen tespit et. Tedarikçi/model/stok kodlarını, mağaza ya da site adlarını ve 'orijinal', 'lisanslı', 'garantili' gibi markaya bağlı iddiaları da KULLANMA.
2) Ürünün UYUMLU OLDUĞU cihaz, araç ya da model bilgisi (ör. 'iPhone 17 Pro Max', 'Galaxy S24', yazıcı ya da araç modeli) ürünün markası DEĞİLDİR; bunu adda ve açıklamada AYNEN koru, adda '... Uyumlu' biçiminde yaz.
3) Ad, kaynak addaki ayırt edici bilgileri KORUSUN: hedef kitle (Kadın, Erkek, Çocuk, Bebek), ürün türü, uyumluluk, ölçü/kapasite/adet, teknik değerler (ör. Bluetooth 5.0), malzeme, renk. Yalnız ifade ve kelime sırası değişsin, bilgi düşürme. Türkçe, en fazla 100 karakter, kelimelerin ilk harfi büyük; tamamı büyük harf olmasın, emoji kullanma.
4) Ürünü aynı anlamda anlat; adda ya da açıklamada olmayan HİÇBİR özelliği ekleme, uydurma, abartma.
5) Açıklama: Türkçe, 2-4 kısa paragraf; gerekiyorsa '- ' ile başlayan madde satırları. HTML kullanma. Orijinal cümleleri kopyalama; aynı bilgiyi farklı kelimelerle yaz.
6) 'onceki_oneri' verildiyse ondan FARKLI bir ad ve farklı cümlelerle yeni bir açıklama yaz; bilgiler aynı kalsın.
7) 'duzeltme_istegi' verildiyse 'onceki_cevabin' içindeki adı ve açıklamayı bu isteğe göre düzelterek yeniden yaz.
8) 'tur' alanına ürünün türünü kaynak adda geçtiği biçimiyle yaz (ör. 'Duş Başlığı', 'Şemsiye', 'Diş Fırçası', 'Telefon Kılıfı'); 'Tasarım', 'Model', 'Modern', 'Kompakt' gibi süs ya da sıfat kelimeleri tür değildir.
SADECE şu biçimde JSON döndür: {""marka"":""adda tespit ettiğin ürün markası ya da boş"",""uyumluluk"":""uyumlu olduğu cihaz/model ya da boş"",""tur"":""..."",""ad"":""..."",""aciklama"":""...""}";

        /// <summary>
        /// Operation label for single-field edits, kept separate from IslemTipi so the two request
        /// kinds are distinguishable on the proxy side.
        /// </summary>
        private const string DuzenlemeIslemTipi = "URUN_METIN_DUZENLE";

        /// <summary>
        /// Contains a {0} placeholder that DuzemeMetniUretAsync fills with the field being
        /// rewritten; one of AdKurallari or AciklamaKurallari is then appended after the shared
        /// rules.
        /// </summary>
        private const string DuzenlemeOrtak =
            "Sen deneyimli bir e-ticaret içerik editörüsün. Sana bir ürünün elindeki tüm bilgileri JSON olarak verilecek; varsa ürünün bir fotoğrafı da eklenir. Aynı ürünü pazaryerlerinde satmak için {0} yeniden yaz.\n" +
            "GENEL KURALLAR:\n" +
            "1) Yalnız verilen bilgilere dayan. Verilmeyen hiçbir özelliği ekleme, uydurma, abartma; 'en iyi', '%100', 'orijinal', 'lisanslı', 'garantili' gibi doğrulanamayan iddialar yazma.\n" +
            "2) Fotoğrafı yalnız ürünün ne olduğunu anlamak ve metindeki bilgileri doğrulamak için kullan. Metinde geçmeyen bir ayrıntıyı (renk, parça, malzeme, biçim, aksesuar) yalnız fotoğrafa bakarak YAZMA. Fotoğraftaki yazıları, logoları ve reklam metinlerini KULLANMA. Fotoğraf metinle çelişirse metne güven.\n" +
            "3) 'marka_alani' çoğu zaman yanlıştır (tedarikçi ya da mağaza adı olabilir); ürünün markasını ürün adının içinden sen tespit et ve 'marka' alanında döndür. Stok, model ve tedarikçi kodlarını, mağaza ve site adlarını yazma.\n" +
            "4) Ürünün uyumlu olduğu cihaz, araç ya da model (ör. 'iPhone 17 Pro Max', 'Galaxy S24') ürünün markası DEĞİLDİR; bunu aynen koru ve 'uyumluluk' alanında döndür.\n" +
            "5) 'marka_cikar' true ise ürünün kendi markasını ve üreticisini HİÇ yazma. false ise ürünün gerçek markası kaynak adda geçiyorsa koru; kaynak adda geçmeyen markayı ekleme.\n" +
            "6) 'kullanici_istegi' varsa bu kurallara aykırı olmadığı sürece uygula.\n" +
            "7) 'onceki_oneriler' verildiyse onlardan belirgin biçimde FARKLI bir metin yaz; bilgiler aynı kalsın.\n" +
            "8) Ürünü tanımlayan özel ifadeleri (ör. 'özel bölgesi açık', 'su geçirmez', 'katlanır') anlamını ya da yerini değiştirecek biçimde yorumlama; emin değilsen kaynaktaki ifadeyi aynen kullan.\n" +
            "9) 'duzeltme_istegi' verildiyse 'onceki_cevabin' metnini bu isteğe göre düzelterek yeniden yaz.\n";

        /// <summary>
        /// Appended only for name edits; the reply must carry the new text under the "metin" key
        /// together with marka and uyumluluk.
        /// </summary>
        private const string AdKurallari =
            "AD KURALLARI:\n" +
            "- Türkçe, en fazla 100 karakter; kelimelerin ilk harfi büyük, tamamı büyük harf olmasın; emoji ve süs simgesi kullanma.\n" +
            "- Kaynak addaki ayırt edici bilgileri KORU: ürün türü, hedef kitle (Kadın, Erkek, Çocuk, Bebek), uyumluluk, ölçü/kapasite/adet, teknik değerler, malzeme. Bilgi düşürme.\n" +
            "- Ürün türünü anlatan kelimelerin hiçbirini atma (ör. 'Külotlu Çorap'ta 'Külotlu', 'Tek Kişilik Nevresim'de 'Tek Kişilik' kalmalı).\n" +
            "- Ürünün birden çok renk ya da beden seçeneği varsa ada tek bir seçeneğin rengini ya da bedenini yazma.\n" +
            "- Müşterinin aramada kullanacağı sade ve anlaşılır kelimeleri seç; anahtar kelime yığma.\n" +
            "SADECE şu biçimde JSON döndür: {\"marka\":\"adda tespit ettiğin ürün markası ya da boş\",\"uyumluluk\":\"uyumlu olduğu cihaz/model ya da boş\",\"metin\":\"yeni ürün adı\"}";

        /// <summary>
        /// Appended only for description edits; same JSON shape as AdKurallari, so both replies can
        /// be read the same way.
        /// </summary>
        private const string AciklamaKurallari =
            "AÇIKLAMA KURALLARI:\n" +
            "- Türkçe. Önce ürünü tanıtan 1-2 kısa paragraf, sonra '- ' ile başlayan madde satırlarıyla özellikler (malzeme, ölçü, renk/beden seçenekleri, garanti, kullanım alanı; yalnız verilenler), gerekiyorsa kısa bir kapanış paragrafı. HTML ve markdown işareti kullanma.\n" +
            "- Orijinal cümleleri kopyalama; aynı bilgiyi farklı ve akıcı kelimelerle yaz.\n" +
            "- Kargo, iade, fiyat, indirim, kampanya, iletişim bilgisi ve site adı yazma.\n" +
            "- Kaynak açıklama boş ya da çok kısaysa ürün adı, kategori ve diğer alanlardaki kesin bilgilerle kısa tut; uydurma.\n" +
            "SADECE şu biçimde JSON döndür: {\"marka\":\"adda tespit ettiğin ürün markası ya da boş\",\"uyumluluk\":\"uyumlu olduğu cihaz/model ya da boş\",\"metin\":\"yeni açıklama\"}";

        /// <summary>
        /// Output of MetinUretAsync; it is also passed back in as the previous suggestion so the
        /// next call asks for a different wording.
        /// </summary>
        public sealed class MetinSonucu
        {
            /// <summary>
            /// Name after brand removal, casing repair and completion; at most AdUzunlugu
            /// characters.
            /// </summary>
            public string Ad;
            /// <summary>
            /// Plain description text with brand words removed; paragraphs are separated by
            /// newlines and bullets start with "- ".
            /// </summary>
            public string AciklamaDuz;
            /// <summary>
            /// HTML built from AciklamaDuz by DuzMetindenHtml, so the two fields always describe
            /// the same text.
            /// </summary>
            public string AciklamaHtml;
        }

        /// <summary>
        /// Sends the source product, plus the previous suggestion if given, to the proxy and
        /// returns a cleaned name and description. If the name drops source words or equals the
        /// source name, it asks once for a correction, and it keeps the correction only when it is
        /// strictly better. Throws when there is no session token, the reply is empty or
        /// unreadable, or it lacks a name or description.
        /// </summary>
        public static async Task<MetinSonucu> MetinUretAsync(
            ManuelUrunServisi.ManuelUrun kaynak, MetinSonucu onceki, CancellationToken ct)
        {
            // Only the source is required; onceki may be null for a first suggestion.
            if (kaynak == null) throw new ArgumentNullException("kaynak");
            // Checked before any work because IstekAsync sends this token as the Bearer
            // credential.
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new InvalidOperationException("Oturum bulunamadı; NormeRex'ye yeniden giriş yapın.");

            // Çok uzun açıklamalar istemi şişirip üretime yavaşlatır; başa en fazla 3000 karakter.
            string aciklama = YapayZekaUrunServisi.DuzMetin(kaynak.Aciklama);
            // The same truncated text is used later by CevabiOku to confirm that the reported
            // compatibility words really occur in the source.
            if (aciklama.Length > 3000) aciklama = aciklama.Substring(0, 3000);

            // User message payload; its keys match the fields named in the Sistem prompt.
            var urun = new JObject
            {
                ["ad"] = kaynak.UrunAdi ?? "",
                ["marka"] = kaynak.Marka ?? "",
                ["kategori"] = kaynak.KategoriYolu ?? "",
                ["aciklama"] = aciklama
            };

            // Added only when a previous name exists, matching rule 6 of the prompt that asks for
            // a different name and wording.
            if (onceki != null && !string.IsNullOrWhiteSpace(onceki.Ad))
            {
                // Only the earlier name and plain description are sent, never the HTML.
                urun["onceki_oneri"] = new JObject
                {
                    ["ad"] = onceki.Ad,
                    ["aciklama"] = onceki.AciklamaDuz ?? ""
                };
            }

            // JSON response format is requested because CevapAlAsync parses the returned content
            // with JObject.Parse and fails otherwise.
            var aiPayload = new JObject
            {
                ["model"] = "qwen3.5:9b",
                ["max_tokens"] = 1500,
                ["response_format"] = new JObject { ["type"] = "json_object" },
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = Sistem },
                    new JObject { ["role"] = "user", ["content"] = urun.ToString(Newtonsoft.Json.Formatting.None) }
                }
            };

            // Proxy envelope around the model payload; each call gets a new GUID as referans_id,
            // while a correction round reuses this same object and its ID.
            var govde = new JObject
            {
                ["endpoint"] = "chat/completions",
                ["islem_tipi"] = IslemTipi,
                ["platform"] = "NormeRex",
                ["urun_kodu"] = kaynak.UrunKodu ?? "",
                ["aciklama"] = "Üründen ürün: ad ve açıklama",
                ["referans_id"] = Guid.NewGuid().ToString("N"),
                ["product_turn_id"] = "",
                ["ai_payload"] = aiPayload
            };

            // Null-safe copy of the source name, used by every later check.
            string kaynakAd = kaynak.UrunAdi ?? "";
            // Brand words found while reading replies accumulate here; CevabiOku fills it, and
            // both Temizle and EksikKelimeler use it, so brands found in the first reply are still
            // removed in the correction round.
            var markalar = new List<string>();
            // With variants, colour and size words may legitimately leave the name; EksikKelimeler
            // uses this flag to skip them.
            var varyantli = kaynak.Varyantlar != null && kaynak.Varyantlar.Count > 0;

            var d = await CevapAlAsync(govde, ct).ConfigureAwait(false);
            var sonuc = CevabiOku(d, kaynak, kaynakAd, aciklama, markalar);

            // Distinctive source words of four or more letters that the new name lacks, e.g.
            // source "Kadın Külotlu Çorap" and name "Kadın Çorap" give ["Külotlu"].
            var eksik = EksikKelimeler(kaynakAd, sonuc.Ad, markalar, varyantli);
            // Comparison ignores case and punctuation, so a mere reformatting of the source name
            // still counts as identical.
            var ayni = AyniMetin(sonuc.Ad, kaynakAd);
            // Acceptable first result ends the call with a single request.
            if (eksik.Count == 0 && !ayni) return sonuc;

            // Each detected problem becomes one sentence of the correction request; both may apply
            // at once.
            var sebepler = new List<string>();
            if (eksik.Count > 0)
                sebepler.Add("Şu kelimeler kaynak adda ürünü tanımlıyor ama yeni adda yok: " + string.Join(", ", eksik) +
                             ". Marka ya da kod değillerse bu bilgileri yeni ada geri ekle.");
            if (ayni)
                sebepler.Add("Yeni ad kaynak adın aynısı olmuş; aynı bilgileri koruyarak kelime sırasını ve ifadeyi belirgin biçimde değiştir.");

            // The model receives its own previous answer so rule 7 of the prompt can correct it
            // instead of starting over.
            urun["onceki_cevabin"] = new JObject
            {
                ["ad"] = sonuc.Ad,
                ["aciklama"] = sonuc.AciklamaDuz ?? ""
            };
            // Changing urun alone would not affect the request, because the message content is a
            // string serialised earlier; the user message is therefore re-serialised in place
            // inside aiPayload, which govde still references.
            urun["duzeltme_istegi"] = string.Join(" ", sebepler) + " Açıklama aynı kalabilir.";
            ((JArray)aiPayload["messages"])[1]["content"] = urun.ToString(Newtonsoft.Json.Formatting.None);

            // The correction is optional: any failure except caller cancellation falls back to the
            // first result.
            try
            {
                d = await CevapAlAsync(govde, ct).ConfigureAwait(false);
                var yeni = CevabiOku(d, kaynak, kaynakAd, aciklama, markalar);
                var hala = EksikKelimeler(kaynakAd, yeni.Ad, markalar, varyantli).Count;
                // Retry wins only if it differs from the source name and either fixes the copy
                // problem or lowers the missing count; e.g. 2 missing before and 1 after picks the
                // retry, 2 and 2 keeps the first.
                if (!AyniMetin(yeni.Ad, kaynakAd) && (ayni || hala < eksik.Count))
                    return yeni;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* Düzeltme başarısız olursa eksiği kalmış ama sorunsuz ilk sonuç yine kullanılır. */ }

            // Reached when the retry failed or was not better; the first result may still lack
            // some source words.
            return sonuc;
        }

        /// <summary>
        /// Equality after Sadelestir, so "Şemsiye - Siyah!" and "şemsiye siyah" are equal; two
        /// nulls are equal too, since both become empty.
        /// </summary>
        public static bool AyniMetin(string a, string b)
        {
            return string.Equals(Sadelestir(a), Sadelestir(b), StringComparison.Ordinal);
        }

        /// <summary>
        /// Lowercases with Turkish rules (I→ı, İ→i), turns every run of non-letters and non-digits
        /// into one space and trims, e.g. "Duş  Başlığı (Krom)" becomes "duş başlığı krom".
        /// </summary>
        private static string Sadelestir(string s)
        {
            return Regex.Replace((s ?? "").ToLower(new CultureInfo("tr-TR")), @"[^\p{L}\p{N}]+", " ").Trim();
        }

        /// <summary>
        /// Lists source-name words the suggestion lost. Only purely alphabetic words of four or
        /// more letters are checked, so numbers, sizes and short words never count; each reported
        /// word appears once, in source order.
        /// </summary>
        private static List<string> EksikKelimeler(string kaynakAd, string oneri, List<string> markalar, bool varyantli)
        {
            var eksik = new List<string>();
            // Lookarounds make each match a whole word, so "Kılıf" inside "Kılıfı" is not taken as
            // a separate word.
            foreach (Match m in Regex.Matches(kaynakAd ?? "", @"(?<![\p{L}\p{N}])\p{L}{4,}(?![\p{L}\p{N}])"))
            {
                var k = m.Value;
                // Generic connectors and decorative adjectives are never demanded back, and a word
                // repeated in the source is reported only once.
                if (EksikSayilmaz.Contains(k) || SusKelimeleri.Contains(k) ||
                    eksik.Contains(k, StringComparer.OrdinalIgnoreCase)) continue;

                // Varyantlı üründe renk, beden gibi seçenek kelimelerinin adda kalması gerekmez.
                if (varyantli && TurOlmayan.Contains(k)) continue;

                // Marka olarak ayıklanan kelimeler eksik sayılmaz.
                if (markalar.Any(mk => KelimeVar(mk, k))) continue;

                // Yapay zekâ kelimeyi farklı bir ekle (ör. kiremitlik → kiremitlikli) ya da eş
                // anlamlısıyla yazabilir; bu yüzden her biçimin kökü aranır.
                var esanlamlilar = TurEsAnlamlari.FirstOrDefault(g => g.Any(e =>
                    string.Equals(e, k, StringComparison.OrdinalIgnoreCase))) ?? new[] { k };
                // Accepted if any synonym (or the word itself) appears in the suggestion with a
                // possibly different ending.
                if (esanlamlilar.Any(e =>
                {
                    // Words longer than five letters lose their last two letters, and the match
                    // then allows up to four extra letters: "kiremitlik" gives stem "kiremitl",
                    // which matches "kiremitlikli"; "Kılıf" is five letters and stays whole.
                    var kok = e.Length > 5 ? e.Substring(0, e.Length - 2) : e;
                    return Regex.IsMatch(oneri ?? "",
                        @"(?<![\p{L}\p{N}])" + Regex.Escape(kok) + @"\p{L}{0,4}(?![\p{L}\p{N}])",
                        RegexOptions.IgnoreCase);
                }))
                    continue;

                // Only words surviving every exemption are reported back and fed into the
                // correction request.
                eksik.Add(k);
            }
            return eksik;
        }

        /// <summary>
        /// Keeps at most the last four previous suggestions, trimmed and cut to 1500 characters
        /// each; blank entries are dropped after the four are chosen, so fewer than four may
        /// remain. Null input gives an empty list.
        /// </summary>
        private static List<string> SonOneriler(IList<string> oncekiler)
        {
            var sonuc = new List<string>();
            if (oncekiler == null) return sonuc;

            foreach (var o in oncekiler.Skip(Math.Max(0, oncekiler.Count - 4)))
            {
                var metin = (o ?? "").Trim();
                if (metin.Length > 0) sonuc.Add(metin.Length > 1500 ? metin.Substring(0, 1500) : metin);
            }
            return sonuc;
        }

        private static async Task<string> DenemeliIstekAsync(JObject govde, CancellationToken ct)
        {
            int girisim = 1;
            while (true)
            {
                try { return await IstekAsync(govde, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (girisim == 1 && (ex is HttpRequestException || ex is OperationCanceledException || ex is GeciciHata))
                { await Task.Delay(3000, ct).ConfigureAwait(false); }
                girisim++;
            }
        }

        /// <summary>
        /// Case-insensitive whole-word test; "Pro" is found in "iPhone 15 Pro" but not in
        /// "Profesyonel".
        /// </summary>
        private static bool KelimeVar(string metin, string kelime)
        {
            return Regex.IsMatch(metin ?? "", @"(?<![\p{L}\p{N}])" + Regex.Escape(kelime) + @"(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Decides whether a candidate brand may be removed from generated text. Rejects blanks and
        /// implausible lengths, and anything that is part of the compatibility text, equal to the
        /// product type or an audience word such as "Kadın", so removing a brand can never delete
        /// those facts.
        /// </summary>
        private static bool MarkaSilinebilir(string marka, string uyum, string tur)
        {
            // An empty or one-letter brand is never removed; this also keeps an empty marka field
            // out of the list.
            if (marka.Length < 2 || marka.Length > 40) return false;
            // Substring test: brand "Apple" is kept when the compatibility text contains it, since
            // there it names the device and not the product's maker.
            if (uyum.IndexOf(marka, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (string.Equals(marka, tur, StringComparison.OrdinalIgnoreCase)) return false;
            return !HedefKitle.Any(k => string.Equals(k, marka, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Splits off a short trailing " - …" segment: for "Şemsiye Siyah - 3 Adet" it returns
        /// "Şemsiye Siyah" with son " - 3 Adet" (9 characters, within 25). A dash at position 0 or
        /// a longer tail leaves the text whole with son empty.
        /// </summary>
        private static string TireliSonuAyir(string s, out string son)
        {
            int konum = s.LastIndexOf(" - ", StringComparison.Ordinal);
            // s.Length - konum counts the separator too, so the kept tail is at most 25 characters
            // including " - ".
            if (konum > 0 && s.Length - konum <= 25)
            {
                son = s.Substring(konum);
                return s.Substring(0, konum);
            }
            son = "";
            return s;
        }

        /// <summary>
        /// Fallback type guess: scans the source name's words right to left and returns the first
        /// plausible noun, e.g. "Kadın Şemsiye Siyah" skips the colour "Siyah" and returns
        /// "Şemsiye". Returns empty when nothing qualifies.
        /// </summary>
        private static string UrunTuru(string kaynakAd)
        {
            // The short dashed tail is ignored, so a suffix like " - 3 Adet" cannot supply the
            // type.
            var kelimeler = Regex.Split(TireliSonuAyir(kaynakAd ?? "", out _).Trim(), @"\s+");
            for (int i = kelimeler.Length - 1; i >= 0; i--)
            {
                var k = kelimeler[i].Trim(',', '.', '(', ')', '/');
                // Skips short, non-alphabetic, colour or size and decorative words.
                if (k.Length < 3 || !k.All(char.IsLetter) || TurOlmayan.Contains(k) || SusKelimeleri.Contains(k)) continue;
                // A word after a token with a digit is a unit, as "Litre" in "5 Litre", not a
                // type.
                if (i > 0 && kelimeler[i - 1].Any(char.IsDigit)) continue;
                // Words without any lowercase letter, such as codes or all-caps brands, are
                // skipped.
                if (k.All(c => !char.IsLower(c))) continue;
                return k;
            }
            return "";
        }

        /// <summary>
        /// Makes up to two attempts and returns the model's reply parsed as a JSON object. Only the
        /// first failure is retried, after 3 seconds, and only when it is a network error, a
        /// timeout or a server error; any other error, or a second failure, reaches the caller.
        /// </summary>
        private static async Task<JObject> CevapAlAsync(JObject govde, CancellationToken ct)
        {
            string icerik = null;
            int girisim = 1;
            // girisim is incremented only after a failed attempt; success leaves through break.
            while (girisim <= 2)
            {
                try { icerik = await IstekAsync(govde, ct).ConfigureAwait(false); break; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) when (girisim == 1 && (ex is HttpRequestException || ex is OperationCanceledException || ex is GeciciHata))
                { await Task.Delay(3000, ct).ConfigureAwait(false); }
                girisim++;
            }
            // An empty content string (a missing choice, or a blank answer) is treated as failure,
            // not as an empty result.
            if (string.IsNullOrWhiteSpace(icerik)) throw new InvalidOperationException("Yapay zekâ boş cevap verdi.");
            // Content that is not JSON is reported as unreadable, not as a parser exception.
            try { return JObject.Parse(icerik); }
            catch { throw new InvalidOperationException("Yapay zekâ cevabı okunamadı."); }
        }

        /// <summary>
        /// Turns one model reply into a MetinSonucu. It validates compatibility and type against
        /// the source, adds removable brands to the shared markalar list, strips them from name and
        /// description, then repairs and completes the name. Throws if either text is empty after
        /// cleaning.
        /// </summary>
        private static MetinSonucu CevabiOku(JObject cevap, ManuelUrunServisi.ManuelUrun kaynak, string kaynakAd, string aciklama, List<string> markalar)
        {
            // Compatibility is kept only if every word of it occurs in the source name or
            // description; otherwise it becomes empty, so the name completion cannot add a device
            // the source never mentioned.
            var uyum = KaynaktaGecenUyumluluk(cevap["uyumluluk"]?.ToString(), kaynakAd + " " + aciklama);
            var tur = KaynaktakiTur(cevap["tur"]?.ToString(), kaynakAd);

            // Brands from the product's own field are always candidates, because the prompt tells
            // the model not to use them.
            var markaAlani = (kaynak.Marka ?? "").Trim();
            if (MarkaSilinebilir(markaAlani, uyum, tur) &&
                !markalar.Contains(markaAlani, StringComparer.OrdinalIgnoreCase))
                markalar.Add(markaAlani);

            // A brand the model reports is removed only when it appears in the source name, so a
            // hallucinated brand cannot cause a random word to be deleted.
            var adda = (cevap["marka"]?.ToString() ?? "").Trim();
            if (MarkaSilinebilir(adda, uyum, tur) &&
                kaynakAd.IndexOf(adda, StringComparison.OrdinalIgnoreCase) >= 0 &&
                !markalar.Contains(adda, StringComparer.OrdinalIgnoreCase))
                markalar.Add(adda);

            // Brand removal can empty a text that consisted only of the brand, which then triggers
            // the exception below.
            var ad = Temizle(cevap["ad"]?.ToString(), markalar);
            var aciklamaMetni = Temizle(cevap["aciklama"]?.ToString(), markalar);
            if (ad.Length == 0 || aciklamaMetni.Length == 0)
                throw new InvalidOperationException("Yapay zekâ ad ya da açıklama üretmedi.");

            // Generous 300-character cut first, then casing repair, then AdiTamamla adds audience,
            // type and compatibility and makes the final cut to AdUzunlugu.
            ad = AdiTamamla(BuyukHarfDuzelt(AdiKisalt(ad, 300)), kaynakAd, tur, uyum);
            return new MetinSonucu
            {
                Ad = ad,
                AciklamaDuz = aciklamaMetni,
                AciklamaHtml = DuzMetindenHtml(aciklamaMetni)
            };
        }

        /// <summary>
        /// The model's type is trusted only when every letter-run of it appears as a whole word in
        /// the source name: "Duş Başlığı" is kept for a name containing both words, while a type
        /// the name never mentions falls back to UrunTuru.
        /// </summary>
        private static string KaynaktakiTur(string yzTur, string kaynakAd)
        {
            // Yapay zekânın verdiği tür yalnız tüm kelimeleri kaynak adda geçiyorsa kullanılır;
            // aksi halde tür kaynak addan çıkarılır.
            var t = Regex.Replace(yzTur ?? "", @"\s+", " ").Trim().Trim('"', '\'', '.', ',');
            // Lengths outside 3 to 40 and bare decorative words are rejected outright.
            if (t.Length >= 3 && t.Length <= 40 && !SusKelimeleri.Contains(t))
            {
                var parcalar = Regex.Matches(t, @"\p{L}+").Cast<Match>().Select(m => m.Value).ToList();
                if (parcalar.Count > 0 && parcalar.All(k => KelimeVar(kaynakAd, k)))
                    return t;
            }
            return UrunTuru(kaynakAd);
        }

        /// <summary>
        /// Condenses header/value pairs into lines like "Renk: Siyah, Beyaz". Headers match
        /// case-insensitively, and a blank header becomes "Seçenek". Blank values are dropped,
        /// duplicates are removed ignoring case, and first-seen order is kept. E.g.
        /// ("Renk","Siyah"), ("renk","siyah"), ("Beden","M") give "Renk: Siyah" and "Beden: M".
        /// </summary>
        public static List<string> VaryantOzeti(IEnumerable<KeyValuePair<string, string>> ciftler)
        {
            var gruplar = new List<KeyValuePair<string, List<string>>>();
            foreach (var c in ciftler)
            {
                var deger = (c.Value ?? "").Trim();
                if (deger.Length == 0) continue;
                var baslik = (c.Key ?? "").Trim();
                if (baslik.Length == 0) baslik = "Seçenek";
                var grup = gruplar.FirstOrDefault(g => string.Equals(g.Key, baslik, StringComparison.OrdinalIgnoreCase));
                // KeyValuePair is a struct, so a miss yields a default with a null Key. The List
                // inside is a reference, so adding to grup.Value updates the stored group.
                if (grup.Key == null) gruplar.Add(grup = new KeyValuePair<string, List<string>>(baslik, new List<string>()));
                if (!grup.Value.Contains(deger, StringComparer.OrdinalIgnoreCase)) grup.Value.Add(deger);
            }

            // At most 25 values per line are listed, with " …" marking the cut.
            return gruplar.Select(g => g.Key + ": " + string.Join(", ", g.Value.Take(25)) + (g.Value.Count > 25 ? " …" : ""))
                .ToList();
        }

        /// <summary>
        /// Joins the non-empty, non-"0" dimensions in En, Boy, Yükseklik order: ("30","0","12")
        /// gives "En: 30, Yükseklik: 12"; all empty gives "".
        /// </summary>
        public static string OlcuMetni(string en, string boy, string yukseklik)
        {
            var olcular = new List<string>();
            void Ekle(string ad, string deger)
            {
                deger = (deger ?? "").Trim();
                if (deger.Length > 0 && deger != "0") olcular.Add(ad + ": " + deger);
            }
            Ekle("En", en);
            Ekle("Boy", boy);
            Ekle("Yükseklik", yukseklik);
            return string.Join(", ", olcular);
        }

        /// <summary>
        /// Copies a manual product into the flat form DuzenlemeMetniUretAsync expects. Values equal
        /// to "0" become empty so they are left out of the request, and variant pairs are condensed
        /// by VaryantOzeti.
        /// </summary>
        public static DuzenlemeKaynagi KaynakOlustur(ManuelUrunServisi.ManuelUrun u)
        {
            // Treats "0" as absent; Ekle in DuzenlemeMetniUretAsync then leaves such fields out of
            // the request.
            string Sifirsiz(string s)
            {
                s = (s ?? "").Trim();
                return s == "0" ? "" : s;
            }

            return new DuzenlemeKaynagi
            {
                UrunKodu = u.UrunKodu,
                Ad = u.UrunAdi,
                Marka = u.Marka,
                KategoriYolu = u.KategoriYolu,
                Aciklama = u.Aciklama,
                Barkod = u.Barkod,
                Renk = Sifirsiz(u.Renk),
                Beden = Sifirsiz(u.Beden),
                Olculer = OlcuMetni(u.En, u.Boy, u.Yukseklik),
                Garanti = (Sifirsiz(u.GarantiSuresi) + " " + Sifirsiz(u.GarantiTipi)).Trim(),
                ResimUrl = YapayZekaResimServisi.KaynakResimleri(u).FirstOrDefault(),
                Varyantlar = VaryantOzeti(u.Varyantlar.SelectMany(v => new[]
                {
                    new KeyValuePair<string, string>(v.Baslik1, v.Deger1),
                    new KeyValuePair<string, string>(v.Baslik2, v.Deger2)
                }))
            };
        }

        /// <summary>
        /// Selects which field DuzenlemeMetniUretAsync rewrites, and with it the rules, token limit
        /// and label.
        /// </summary>
        public enum DuzenlenecekAlan { Ad, Aciklama }

        /// <summary>
        /// Marks server-side failures (HTTP 500 and above) so the retry filters can tell them from
        /// permanent errors.
        /// </summary>
        private sealed class GeciciHata : Exception { public GeciciHata(string mesaj) : base(mesaj) { } }

        /// <summary>
        /// Input for single-field edits; optional fields left blank are omitted from the request.
        /// </summary>
        public sealed class DuzenlemeKaynagi
        {
            public string UrunKodu;
            public string Ad;
            public string Marka;
            public string KategoriYolu;
            public string Aciklama;
            public string Barkod;
            public string Renk;
            public string Beden;
            public string Olculer;
            public string Garanti;
            public List<string> Varyantlar = new List<string>();
            public string ResimUrl;
        }

        /// <summary>
        /// Rewrites one field (name or description) and returns the new text. The request carries
        /// all known product facts, an optional user wish, the recent suggestions to avoid, and the
        /// first image when it is an http(s) link. One correction round follows when the result
        /// repeats a previous suggestion or, for names, drops source words. Throws without a
        /// session token.
        /// </summary>
        public static async Task<string> DuzenlemeMetniUretAsync(
            DuzenlemeKaynagi kaynak, DuzenlenecekAlan alan, bool markaCikar, string istek,
            IList<string> oncekiler, CancellationToken ct)
        {
            if (kaynak == null) throw new ArgumentNullException("kaynak");
            if (string.IsNullOrWhiteSpace(GlobalSettings.Token))
                throw new InvalidOperationException("Oturum bulunamadı; NormeRex'ye yeniden giriş yapın.");

            bool ad = alan == DuzenlenecekAlan.Ad;
            string aciklama = YapayZekaUrunServisi.DuzMetin(kaynak.Aciklama);
            // Descriptions get a larger budget here (4000 characters) than in MetinUretAsync.
            if (aciklama.Length > 4000) aciklama = aciklama.Substring(0, 4000);

            // Core fields are always present, even as empty strings.
            var urun = new JObject
            {
                ["ad"] = kaynak.Ad ?? "",
                ["marka_alani"] = kaynak.Marka ?? "",
                ["kategori"] = kaynak.KategoriYolu ?? "",
                ["aciklama"] = aciklama
            };
            // Leaves blank fields out entirely instead of sending empty keys.
            void Ekle(string anahtar, string deger)
            {
                if (!string.IsNullOrWhiteSpace(deger)) urun[anahtar] = deger.Trim();
            }
            Ekle("barkod", kaynak.Barkod);
            Ekle("renk", kaynak.Renk);
            Ekle("beden", kaynak.Beden);
            Ekle("olculer", kaynak.Olculer);
            Ekle("garanti", kaynak.Garanti);
            // Only the first ten variant summary lines are sent.
            if (kaynak.Varyantlar != null && kaynak.Varyantlar.Count > 0)
                urun["varyant_secenekleri"] = new JArray(kaynak.Varyantlar.Take(10).Cast<object>().ToArray());

            // marka_cikar tells the model, via rule 5 of the shared rules, whether the product's
            // own brand must be dropped.
            var kullaniciIcerigi = new JObject
            {
                ["istenen"] = ad ? "ürün adı" : "ürün açıklaması",
                ["urun"] = urun,
                ["marka_cikar"] = markaCikar
            };
            // User wish with whitespace collapsed, cut to 300 characters; omitted when empty.
            var istekMetni = Regex.Replace(istek ?? "", @"\s+", " ").Trim();
            if (istekMetni.Length > 300) istekMetni = istekMetni.Substring(0, 300);
            if (istekMetni.Length > 0) kullaniciIcerigi["kullanici_istegi"] = istekMetni;
            var onceki = SonOneriler(oncekiler);
            if (onceki.Count > 0) kullaniciIcerigi["onceki_oneriler"] = new JArray(onceki.Cast<object>().ToArray());

            // For a name edit the first sentence becomes "... ürün adını yeniden yaz" followed by
            // AdKurallari; otherwise the description wording and AciklamaKurallari.
            var sistem = string.Format(DuzenlemeOrtak, ad ? "ürün adını" : "ürün açıklamasını")
                       + (ad ? AdKurallari : AciklamaKurallari);

            // Görsel yalnız geçerli bir http(s) bağlantısıysa gönderilir.
            var resim = (kaynak.ResimUrl ?? "").Trim();
            // Any other value, including an empty one, sends a text-only request.
            bool resimli = resim.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                           resim.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            var kaynakAd = kaynak.Ad ?? "";
            var markalar = new List<string>();

            // Rebuilds the whole body on each call, re-serialising kullaniciIcerigi and drawing a
            // new referans_id, so the correction keys added later are included in the second
            // request.
            JObject Govde(bool resimEkle)
            {
                // Without an image the user content is a plain string; with one it becomes a text
                // part plus an image_url part at low detail.
                JToken icerik = kullaniciIcerigi.ToString(Newtonsoft.Json.Formatting.None);
                if (resimEkle)
                {
                    icerik = new JArray
                    {
                        new JObject { ["type"] = "text", ["text"] = kullaniciIcerigi.ToString(Newtonsoft.Json.Formatting.None) },
                        new JObject
                        {
                            ["type"] = "image_url",
                            ["image_url"] = new JObject { ["url"] = resim, ["detail"] = "low" }
                        }
                    };
                }

                // temperature 0 with a fixed seed asks for repeatable output; max_tokens is 400
                // for a name and 1800 for a description.
                return new JObject
                {
                    ["endpoint"] = "chat/completions",
                    ["islem_tipi"] = DuzenlemeIslemTipi,
                    ["platform"] = "NormeRex",
                    ["urun_kodu"] = kaynak.UrunKodu ?? "",
                    ["aciklama"] = ad ? "Ürün düzenle: ad" : "Ürün düzenle: açıklama",
                    ["referans_id"] = Guid.NewGuid().ToString("N"),
                    ["product_turn_id"] = "",
                    ["ai_payload"] = new JObject
                    {
                        ["model"] = "qwen3.5:9b",
                        ["max_tokens"] = ad ? 400 : 1800,
                        ["temperature"] = 0,
                        ["seed"] = 20261010,
                        ["response_format"] = new JObject { ["type"] = "json_object" },
                        ["messages"] = new JArray
                        {
                            new JObject { ["role"] = "system", ["content"] = sistem },
                            new JObject { ["role"] = "user", ["content"] = icerik }
                        }
                    }
                };
            }

            // The body builder and image flag are passed on instead of a finished body, so the
            // request can be rebuilt inside that call.
            var d = await DuzenlemeCevabiAsync(Govde, resimli, kaynak, kaynakAd, markalar, markaCikar, ad, ct).ConfigureAwait(false);

            // Problems found here are sent back as one correction request.
            var sorunlar = new List<string>();
            // Comparison uses AyniMetin, so a suggestion differing only in case or punctuation
            // still counts as a repeat.
            if (onceki.Any(o => AyniMetin(o, d))) sorunlar.Add("Önerin önceki önerilerden biriyle aynı. Kelime sırasını ve ifadeleri değiştirerek belirgin biçimde farklı bir metin yaz.");
            // Missing-word checking applies only to names; descriptions are free to reword.
            if (ad)
            {
                var eksik = EksikKelimeler(kaynakAd, d, markalar, kaynak.Varyantlar != null && kaynak.Varyantlar.Count > 0);
                if (eksik.Count > 0)
                    sorunlar.Add("Şu kelimeler kaynak adda ürünü tanımlıyor ama önerinde yok: " + string.Join(", ", eksik) + ". Marka ya da kod değillerse ada geri ekle.");
            }

            // No problem found means a single request was enough.
            if (sorunlar.Count == 0) return d;

            // The model sees its rejected answer together with the reasons.
            kullaniciIcerigi["onceki_cevabin"] = d;
            kullaniciIcerigi["duzeltme_istegi"] = string.Join(" ", sorunlar);

            try
            {
                var yaniti = await DuzenlemeCevabiAsync(Govde, resimli, kaynak, kaynakAd, markalar, markaCikar, ad, ct).ConfigureAwait(false);
                // Unlike MetinUretAsync, any non-blank retry replaces the first answer without
                // re-checking it; a failed retry keeps the first answer.
                if (!string.IsNullOrWhiteSpace(yaniti)) d = yaniti;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }

            return d;
        }

        /// <summary>
        /// Drops every line that mentions shipping, returns, exchange or delivery terms, matching
        /// the description rule that forbids such content; other lines keep their order and
        /// newlines are normalised to \n.
        /// </summary>
        private static string KargoIadeSatirlariniAt(string metin)
        {
            var satirlar = (metin ?? "").Replace("\r\n", "\n").Split('\n');
            return string.Join("\n", satirlar.Where(s => !KargoIadeIfadesi.IsMatch(s)));
        }

        /// <summary>
        /// Removes every listed brand from generated text, together with a following
        /// "marka/markalı/markası…" word, then tidies spacing and punctuation. It re-capitalises
        /// sentence starts only when something actually changed. E.g. with brand "Rüzgar", "Rüzgar
        /// markalı şemsiye, hafif" becomes "Şemsiye, hafif".
        /// </summary>
        private static string Temizle(string s, IEnumerable<string> markalar)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Replace("\r\n", "\n").Trim();
            var eski = s;

            // Whole-word match only, so removing "Ace" leaves "Aceton" intact.
            foreach (var marka in markalar)
                s = Regex.Replace(s,
                    @"(?<![\p{L}\p{N}])" + Regex.Escape(marka) + @"(?![\p{L}\p{N}])(\s+(markalı|markası|markasının|markasına|marka)(?![\p{L}\p{N}]))?",
                    "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Removal leaves doubled spaces and spaces before punctuation ("şemsiye , hafif"),
            // which these steps close up.
            s = Regex.Replace(s, @"[ \t]{2,}", " ");
            s = Regex.Replace(s, @" +([,.;:!?])", "$1");
            // At most one blank line survives between paragraphs.
            s = Regex.Replace(s, @"\n{3,}", "\n\n");
            // Strips dangling dashes, commas and newlines left at either end when the brand was
            // the first or last word.
            s = s.Trim(' ', '-', '–', ',', '\n');

            // Text without a removed brand keeps its original casing.
            if (s != eski)
            {
                var tr = new CultureInfo("tr-TR");
                // Uppercases a lowercase letter at the text start, after ". ", "! " or "? ", or at
                // a line start, but skips words with a later capital such as "iPhone".
                s = Regex.Replace(s, @"(^|[.!?] +|\n *)(\p{Ll})(?!\p{L}*\p{Lu})",
                    m => m.Groups[1].Value + m.Groups[2].Value.ToUpper(tr));
            }
            return s;
        }

        /// <summary>
        /// Collapses the name to one line and cuts it to azami characters at a word boundary when
        /// one lies past half the limit: with azami 100 and the last space at 92 the result is 92
        /// characters, while a last space at 40 forces a hard cut at 100.
        /// </summary>
        private static string AdiKisalt(string ad, int azami)
        {
            ad = Regex.Replace(ad.Replace("\n", " "), @"\s+", " ").Trim().Trim('"', '\'', '-', ' ');
            if (ad.Length <= azami) return ad;
            // Math.Max keeps at least one character even for a limit of zero.
            var ustLimit = ad.Substring(0, Math.Max(1, azami));
            int bosluk = ustLimit.LastIndexOf(' ');
            return (bosluk > azami / 2 ? ustLimit.Substring(0, bosluk) : ustLimit).Trim(' ', '-', ',');
        }

        /// <summary>Yapay zekânın düz metnini — satırları paragraf, '- ' ile başlayanları madde
        /// olarak — ürün açıklaması alanı için basit HTML'e dönüştürür.</summary>
        public static string DuzMetindenHtml(string metin)
        {
            var sb = new StringBuilder();
            var madde = false;
            foreach (var satirRaw in (metin ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var s = satirRaw.Trim();
                // "- ", "• " and "* " all start bullets; the two-character marker is cut off
                // before escaping.
                if (s.StartsWith("- ") || s.StartsWith("• ") || s.StartsWith("* "))
                {
                    if (!madde) { sb.Append("<ul>"); madde = true; }
                    sb.Append("<li>").Append(HtmlKacir(s.Substring(2).Trim())).Append("</li>");
                }
                else
                {
                    // Any non-bullet line, even a blank one, closes an open list; blank lines emit
                    // nothing else.
                    if (madde) { sb.Append("</ul>"); madde = false; }
                    if (s.Length > 0) sb.Append("<p>").Append(HtmlKacir(s)).Append("</p>");
                }
            }
            // Closes a list that runs to the end of the text.
            if (madde) sb.Append("</ul>");
            return sb.ToString();
        }

        private static string HtmlKacir(string s)
        {
            // Ampersand goes first so the entities produced by the later replacements are not
            // escaped a second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>Geçerli ve kayıtlı ürün ya da varyant barkodlarıyla çakışmayan EAN-13 barkodlar üretir.</summary>
        public static List<string> BarkodlarUret(int adet)
        {
            var sonuc = new List<string>();
            if (adet <= 0) return sonuc;

            // Remembers every candidate drawn in this call, so no code is offered twice even
            // across rounds.
            var kullanilmis = new HashSet<string>(StringComparer.Ordinal);
            // At most five rounds; each round asks the database about one batch of candidates.
            for (int deneme = 0; deneme < 5 && sonuc.Count < adet; deneme++)
            {
                var aday = new List<string>();
                // Draws twice the number still needed, so one database round usually covers
                // collisions: for 3 wanted, 6 candidates.
                while (aday.Count < (adet - sonuc.Count) * 2)
                {
                    var b = Ean13Uret();
                    if (kullanilmis.Add(b)) aday.Add(b);
                }

                // One database check per round for the whole batch.
                var cakisan = KullanilanBarkodlar(aday);
                foreach (var b in aday)
                {
                    if (sonuc.Count >= adet) break;
                    if (!cakisan.Contains(b)) sonuc.Add(b);
                }
            }

            // After five rounds without enough free codes the call fails instead of returning a
            // short list.
            if (sonuc.Count < adet) throw new InvalidOperationException("Benzersiz barkod üretilemedi.");
            return sonuc;
        }

        /// <summary>
        /// Builds a 13-digit code: "2" followed by 11 random digits, then the check digit.
        /// </summary>
        private static string Ean13Uret()
        {
            var bytes = new byte[11];
            _rng.GetBytes(bytes);
            var sb = new StringBuilder("2");
            // Each random byte is reduced to one decimal digit.
            foreach (var b in bytes) sb.Append((char)('0' + (b % 10)));

            int toplam = 0;
            // Weights alternate 1,3,1,3… from the left over the first 12 digits, the same as in
            // Ean13Gecerli.
            for (int i = 0; i < 12; i++)
                toplam += (sb[i] - '0') * (((i + 1) & 1) == 1 ? 1 : 3);
            // Outer % 10 maps a sum divisible by 10 to check digit 0: "200000000001" sums to 2·1 +
            // 1·3 = 5, giving check digit 5.
            sb.Append((char)('0' + (10 - (toplam % 10)) % 10));
            return sb.ToString();
        }

        public static bool Ean13Gecerli(string barkod)
        {
            // Anything but exactly 13 ASCII-range digits is rejected before the checksum.
            if (barkod == null || barkod.Length != 13 || !barkod.All(char.IsDigit)) return false;
            int toplam = 0;
            // Even positions weigh 1 and odd positions 3, matching the digits Ean13Uret produces.
            for (int i = 0; i < 12; i++) toplam += (barkod[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - (toplam % 10)) % 10 == (barkod[12] - '0');
        }

        /// <summary>
        /// Returns the candidates already present as a product barcode from a source whose name
        /// ends with " - Yapay Zeka", as a variant barcode, or as a product code. Empty input
        /// returns an empty set without opening the database.
        /// </summary>
        private static HashSet<string> KullanilanBarkodlar(List<string> adaylar)
        {
            var cakisan = new HashSet<string>(StringComparer.Ordinal);
            if (adaylar.Count == 0) return cakisan;

            // Placeholders "@b0, @b1, …" are built from indices only; the candidate values are
            // bound as parameters below.
            string parametreler = string.Join(", ", adaylar.Select((b, i) => "@b" + i));

            using (var baglanti = new SQLiteConnection(Baglanti))
            {
                baglanti.Open();
                // The same placeholder list serves all three queries, so the parameters are
                // re-added for each command.
                string[] sorgular =
                {
                    "SELECT barkod FROM urun_tablosu WHERE kaynak_adi IN (SELECT kaynak_adi FROM urun_kaynaklari WHERE kaynak_adi LIKE '% - Yapay Zeka') AND barkod IN (" + parametreler + ")",
                    "SELECT varyant_barkod FROM urun_varyantlari WHERE varyant_barkod IN (" + parametreler + ")",
                    "SELECT urun_kodu FROM urun_tablosu WHERE urun_kodu IN (" + parametreler + ")"
                };
                foreach (var sorgu in sorgular)
                    using (var cmd = new SQLiteCommand(sorgu, baglanti))
                    {
                        // Each command needs its own parameter set, even though the values are the
                        // same.
                        for (int i = 0; i < adaylar.Count; i++) cmd.Parameters.AddWithValue("@b" + i, adaylar[i]);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) cakisan.Add(Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture));
                    }
            }
            return cakisan;
        }

        /// <summary>
        /// Matches whole-word shipping and return terms and several suffixed forms of "kargo"; used
        /// line by line by KargoIadeSatirlariniAt.
        /// </summary>
        private static readonly Regex KargoIadeIfadesi = new Regex(
            @"(?<![\p{L}\p{N}])([iİ]ade|değişim hakkı|teslimat|gizli paket\p{L}*|kargo(ya|da|dan|lanır|lama|\s+ile|\s+üzerinde|\s+ücret\p{L}*|\s+süre\p{L}*|\s+bedel\p{L}*))(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Decorative or generic words that are never a product type and never demanded back in a
        /// name.
        /// </summary>
        private static readonly HashSet<string> SusKelimeleri =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Tasarım", "Tasarımlı", "Tasarımı", "Model", "Modeli", "Modern", "Kompakt",
                "Şık", "Yeni", "Özel", "Pratik", "Kullanım", "Kullanımı", "Kullanıma",
                "Kullanımlı", "Uygun", "Kalite", "Kaliteli", "Ürün", "Ürünü", "Görünüm",
                "Görünümlü", "Stil", "Tarz", "Tip", "Tipi"
            };

        /// <summary>
        /// Connectors and generic words that EksikKelimeler never asks to restore.
        /// </summary>
        private static readonly HashSet<string> EksikSayilmaz =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "için", "ile", "uyumlu", "veya", "olan", "model", "adet"
            };

        /// <summary>
        /// Two-word audiences come first so "Erkek Çocuk" is handled before "Erkek" and "Çocuk"
        /// alone; KitleOnEki relies on this order.
        /// </summary>
        private static readonly string[] HedefKitle =
        {
            "Erkek Çocuk", "Kız Çocuk", "Erkek Bebek", "Kız Bebek", "Kadın", "Erkek", "Kız", "Çocuk", "Bebek", "Unisex"
        };

        /// <summary>
        /// Colours, patterns and size words; UrunTuru never picks them as a type, and for products
        /// with variants they are not demanded back.
        /// </summary>
        private static readonly HashSet<string> TurOlmayan =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Siyah", "Beyaz", "Kırmızı", "Mavi", "Yeşil", "Sarı", "Pembe", "Mor", "Gri", "Lacivert",
                "Bej", "Kahverengi", "Turuncu", "Ekru", "Haki", "Bordo", "Krem", "Vizon", "Antrasit", "Füme",
                "Gold", "Gümüş", "Altın", "Lila", "Mint", "Taba", "Somon", "Fuşya", "Şeffaf", "Renkli",
                "Desenli", "Standart", "Beden", "Numara", "Yaş", "Adet"
            };

        /// <summary>
        /// Completes the generated name: moves missing audience words to the front, keeps the
        /// source-style dashed tail, appends a missing type and appends "&lt;compatibility&gt;
        /// Uyumlu" when any compatibility word is absent. The body is shortened first so the added
        /// parts survive the final AdUzunlugu cut.
        /// </summary>
        private static string AdiTamamla(string ad, string kaynakAd, string tur, string uyum)
        {
            // May rewrite ad, removing stray audience words that become the prefix.
            var basEk = KitleOnEki(ref ad, kaynakAd);
            var kovail = TireliSonuAyir(ad, out var sonEk);
            // Only the missing part of the type is appended; see EksikTur.
            var turEki = tur.Length > 0 && !TurVar(ad, tur) ? EksikTur(kovail, tur) : "";
            var turParca = turEki.Length > 0 ? " " + turEki : "";

            var uyumKelimeleri = UyumKelimeleri(uyum);
            var uyumParca = uyumKelimeleri.Count > 0 && !uyumKelimeleri.All(k => KelimeVar(ad, k)) ? " " + uyum + " Uyumlu" : "";
            // Room left for the body, at least 20: with prefix "Erkek Çocuk " (12) and nothing
            // else added, the body may use 88 characters.
            var govdeSiniri = Math.Max(20, AdUzunlugu - basEk.Length - turParca.Length - uyumParca.Length - sonEk.Length);
            return AdiKisalt(basEk + AdiKisalt(kovail, govdeSiniri) + turParca + uyumParca + sonEk, AdUzunlugu);
        }

        /// <summary>
        /// True when the type or one of its synonyms appears as a whole word, allowing up to four
        /// extra letters, so "Kılıf" is found in "Kılıfı".
        /// </summary>
        private static bool TurVar(string ad, string tur)
        {
            var esanlamlilar = TurEsAnlamlari.FirstOrDefault(g => g.Any(e =>
                string.Equals(e, tur, StringComparison.OrdinalIgnoreCase))) ?? new[] { tur };
            return esanlamlilar.Any(e => Regex.IsMatch(ad, @"(?<![\p{L}\p{N}])" + Regex.Escape(e) + @"\p{L}{0,4}(?![\p{L}\p{N}])", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Returns the part of the type still to append. It is empty when every word of it is
        /// already in the body. When the body ends with the type's leading words, only the rest is
        /// returned: body "… Duş" with type "Duş Başlığı" gives "Başlığı". Otherwise the whole type
        /// is returned.
        /// </summary>
        private static string EksikTur(string govde, string tur)
        {
            var parcalar = tur.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parcalar.All(k => TurVar(govde, k))) return "";

            var tr = new CultureInfo("tr-TR");
            var sonKelimeler = govde.Trim().TrimEnd(',', '.', ';').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // n stops below the type's word count, so a full-type overlap is never assumed here;
            // that case returns "" above.
            for (int n = Math.Min(parcalar.Length - 1, sonKelimeler.Length); n >= 1; n--)
            {
                bool eslesirVar = true;
                for (int i = 0; i < n && eslesirVar; i++)
                    eslesirVar = string.Equals(sonKelimeler[sonKelimeler.Length - n + i].ToLower(tr), parcalar[i].ToLower(tr), StringComparison.Ordinal);
                if (eslesirVar) return string.Join(" ", parcalar.Skip(n));
            }
            // No overlap: the whole type is appended.
            return tur;
        }

        /// <summary>
        /// Letter-and-digit tokens of the compatibility text without filler words: "iPhone 15 ve 15
        /// Pro" gives iPhone, 15, 15, Pro.
        /// </summary>
        private static List<string> UyumKelimeleri(string uyum)
        {
            return Regex.Matches(uyum ?? "", @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value)
                .Where(k => !UyumDolgu.Contains(k)).ToList();
        }

        /// <summary>
        /// Normalises the reported compatibility and returns it only if it has real words, is at
        /// most 70 characters, and each word appears somewhere in the source text (case-insensitive
        /// substring); otherwise it returns empty.
        /// </summary>
        private static string KaynaktaGecenUyumluluk(string uyum, string kaynakMetin)
        {
            uyum = Regex.Replace((uyum ?? "").Trim(), @"\s+", " ");
            // A trailing "uyumlu" or "uyumludur" is removed, because AdiTamamla appends " Uyumlu"
            // itself.
            uyum = Regex.Replace(uyum, @"\s*uyumlu(dur)?\.?$", "", RegexOptions.IgnoreCase).Trim();
            var uyumKelimeleri = UyumKelimeleri(uyum);
            if (uyumKelimeleri.Count == 0 || uyum.Length > 70) return "";
            if (!uyumKelimeleri.All(k => kaynakMetin.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                return "";
            return uyum;
        }

        /// <summary>
        /// Each row holds interchangeable type words; TurVar and EksikKelimeler accept any word
        /// from the row of the word being checked.
        /// </summary>
        private static readonly string[][] TurEsAnlamlari =
        {
            new[] { "Kapak", "Kılıf", "Kılıfı" },
            new[] { "Tişört", "T-Shirt", "Tshirt" },
            new[] { "Sweatshirt", "Sweat" },
            new[] { "Ayakkabı", "Sneaker" }
        };

        /// <summary>
        /// Filler words ignored when comparing compatibility text.
        /// </summary>
        private static readonly HashSet<string> UyumDolgu =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ve", "ile", "için", "uyumlu", "and" };

        /// <summary>
        /// Returns the audience prefix for the name (e.g. "Erkek Çocuk ") and removes those words
        /// from wherever they appear in ad. Only audiences in the source name and missing from ad
        /// as a phrase are moved; ad is also space-normalised.
        /// </summary>
        private static string KitleOnEki(ref string ad, string kaynakAd)
        {
            var govde = kaynakAd;
            var kitleler = new List<string>();
            foreach (var kitle in HedefKitle)
            {
                if (!KelimeVar(govde, kitle)) continue;
                // Removing the match from the working copy stops "Erkek" and "Çocuk" from matching
                // again after "Erkek Çocuk" has been handled.
                govde = Regex.Replace(govde, @"(?<![\p{L}\p{N}])" + Regex.Escape(kitle) + @"(?![\p{L}\p{N}])", " ", RegexOptions.IgnoreCase);

                // An audience already present as a phrase stays where the model put it.
                if (KelimeVar(ad, kitle)) continue;
                else
                {
                    // Source "Erkek Çocuk Mont" with name "Çocuk Montu Erkek": the scattered words
                    // are removed, leaving "Montu", and the returned prefix "Erkek Çocuk " puts
                    // them back in source order.
                    foreach (var k in kitle.Split(' '))
                        ad = Regex.Replace(ad, @"(?<![\p{L}\p{N}])" + Regex.Escape(k) + @"(?![\p{L}\p{N}])", " ", RegexOptions.IgnoreCase);
                    kitleler.Add(kitle);
                }
            }

            ad = Regex.Replace(ad, @"\s{2,}", " ").Trim();
            return kitleler.Count == 0 ? "" : string.Join(" ", kitleler) + " ";
        }

        /// <summary>
        /// Repairs all-caps names: "KADIN YAĞMURLUK VE ŞAPKA" becomes "Kadın Yağmurluk ve Şapka".
        /// Names with any lowercase letter, or fewer than four capitals, are returned unchanged.
        /// </summary>
        private static string BuyukHarfDuzelt(string ad)
        {
            if (ad.Any(char.IsLower) || ad.Count(char.IsUpper) < 4) return ad;

            var tr = new CultureInfo("tr-TR");
            var kelimeler = ad.Split(' ');
            for (int i = 0; i < kelimeler.Length; i++)
            {
                var k = kelimeler[i];
                // Connectors are fully lowercased; words of three letters or fewer, such as "USB"
                // or "XL", keep their capitals.
                if (k == "VE" || k == "İLE")
                    kelimeler[i] = k.ToLower(tr);
                else if (k.Count(char.IsLetter) > 3)
                {
                    var ham = k.ToLower(tr);
                    // Leading non-letters such as "(" are kept, and the first letter after them is
                    // capitalised with Turkish rules.
                    int bas = ham.TakeWhile(c => !char.IsLetter(c)).Count();
                    kelimeler[i] = bas < ham.Length ? ham.Substring(0, bas) + char.ToUpper(ham[bas], tr) + ham.Substring(bas + 1) : ham;
                }
            }
            return string.Join(" ", kelimeler);
        }

        /// <summary>
        /// Posts one body to the proxy and returns the model's message content, which may be null.
        /// Server errors become GeciciHata for the callers' single retry; unreadable or rejected
        /// replies become InvalidOperationException with the proxy's message when present.
        /// </summary>
        private static async Task<string> IstekAsync(JObject govde, CancellationToken ct)
        {
            using (var istek = new HttpRequestMessage(HttpMethod.Post, ProxyUrl))
            {
                // Token is read per request, so a new login applies to the next call.
                istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GlobalSettings.Token);
                istek.Content = new StringContent(govde.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                using (var yanit = await _http.SendAsync(istek, ct).ConfigureAwait(false))
                {
                    // Body is read before the status check so rejection messages can be taken from
                    // it.
                    string ham = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Geçici sunucu hatası yeniden denemede çözülür; kalıcı hataları (kimlik, limit) denemek yavaş kullanıcıyı bekleletirdi.
                    if ((int)yanit.StatusCode >= 500)
                        throw new GeciciHata("Yapay zekâ sunucusu meşgul ya da zamanında cevap vermedi (HTTP " + (int)yanit.StatusCode + ").");

                    JObject cevap;
                    try { cevap = JObject.Parse(ham); }
                    catch { throw new InvalidOperationException("Yapay zekâ sunucusundan okunamayan cevap (HTTP " + (int)yanit.StatusCode + ")."); }

                    // Success requires both a 2xx status and a boolean "success" set to true; a
                    // missing or non-boolean flag counts as a rejection.
                    if (!yanit.IsSuccessStatusCode || cevap["success"]?.Type != JTokenType.Boolean || !cevap["success"].Value<bool>())
                        throw new InvalidOperationException(cevap["message"]?.ToString() ?? cevap["detail"]?.ToString() ?? "Yapay zekâ isteği reddedildi.");

                    // When the reply carries the balance left after billing, the displayed balance
                    // is updated from it.
                    var bakiye = cevap["billed"];
                    if (bakiye != null && bakiye["sonraki_bakiye_tl"] != null)
                        BakiyeGosterimi.Guncelle((bakiye["sonraki_bakiye_tl"] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    // Missing path segments yield null, which CevapAlAsync treats as an empty
                    // answer.
                    return cevap.SelectToken("ai_response.choices[0].message.content")?.ToString();
                }
            }
        }
    }
}
