/*
 * Fills the "attributes" object of an Amazon product-type request body so that the fields the
 * product-type JSON schema requires are present. Candidate fields come from three sources: the
 * schema's top-level "required" list, field names learned per product type and kept in the local
 * database, and fields that allOf/if-then rules require given the current values. Schemas are
 * cached per product type, in a static dictionary guarded by a semaphore and on disk for seven
 * days. Plain fields are built by AlanUret from local product data, operator-saved values or AI
 * answers; multi-part compound fields are built part by part by BilesikUret, which picks parts
 * again when schema rules reject them. TamamlaAsync runs repeated rounds of local filling,
 * conflict detection and AI questions through AmazonAiDoldurucu, and the public helpers let
 * callers apply manual edits, list choices and summarise values under the same schema rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    /// <summary>
    /// Amazon'un ürün tipi JSON şemasından (DEFINITION) zorunlu alanları doldurur.
    /// Zorunlu alan iki türlüdür:
    ///   • Şemanın "required" dizisindekiler (ör. size, model_number, list_price, bullet_point),
    ///   • allOf/if-then ile KOŞULLU olanlar.
    /// Yerel veriyle doldurulamayan alanlar yapay zekâya sorulur.
    /// </summary>
    public static class AmazonSemaDoldurucu
    {
        // Sistemin kendisinin yönettiği alanlar; zorunlu alan listelerine alınmaz.
        private static readonly HashSet<string> _sistemAlanlari = new HashSet<string>(StringComparer.Ordinal)
        {
            "purchasable_offer", "fulfillment_availability", "condition_type",
            "merchant_suggested_asin", "externally_assigned_product_identifier",
            "supplier_declared_has_product_identifier_exemption", "parentage_level",
            "child_parent_sku_relationship", "variation_theme", "main_product_image_locator",
            "list_price", "skip_offer", "merchant_shipping_group"
        };

        // Birimi eksik değerlerde şemanın izin verdiği birimler arasından seçim önceliği.
        private static readonly string[] _birimOnceligi = new string[]
        {
            "centimeters", "millimeters", "meters", "kilograms", "grams", "milligrams",
            "milliliters", "liters", "square_centimeters", "cubic_centimeters", "degrees_celsius",
            "watts", "volts", "amps", "milliamp_hours", "hours", "minutes", "seconds"
        };

        /// <summary>
        /// Maps written abbreviations and Turkish unit words, ignoring case, to schema unit codes.
        /// BirimTamamla uses an entry only when the resulting code is among the schema's allowed
        /// units, or when the schema lists no units at all. "inches" is absent from _birimOnceligi,
        /// so it is chosen only when the text names it explicitly.
        /// </summary>
        private static readonly Dictionary<string, string> _birimKisaltmalari = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cm"] = "centimeters", ["santimetre"] = "centimeters",
            ["mm"] = "millimeters", ["milimetre"] = "millimeters",
            ["m"] = "meters", ["metre"] = "meters",
            ["kg"] = "kilograms", ["kilogram"] = "kilograms",
            ["g"] = "grams", ["gr"] = "grams", ["gram"] = "grams",
            ["mg"] = "milligrams",
            ["ml"] = "milliliters",
            ["l"] = "liters", ["lt"] = "liters", ["litre"] = "liters",
            ["inç"] = "inches", ["inch"] = "inches", ["in"] = "inches"
        };

        // Bileşik alanlarda gerçek parça sayılmayan yardımcı alt alanlar.
        private static readonly HashSet<string> _bilesikDisi = new HashSet<string>(StringComparer.Ordinal)
        {
            "marketplace_id", "language_tag"
        };

        /// <summary>
        /// Read only through BilesikUrunOzgu, which tests membership by exact ordinal name.
        /// </summary>
        private static readonly HashSet<string> _bilesikUrunOzgu = new HashSet<string>(StringComparer.Ordinal)
        {
            "size", "to_size"
        };

        /// <summary>
        /// Overwritten by every ZorunlulariDoldurAsync call with the number of operator-saved
        /// values read for that product type. Because it is static, concurrent calls share it and
        /// the last writer wins.
        /// </summary>
        public static int SonKullaniciDegerSayisi = 0;

        // Ürün tipi başına indirilen şemalar bellekte tutulur.
        private static readonly Dictionary<string, JObject> _semalar = new Dictionary<string, JObject>(StringComparer.Ordinal);
        /// <summary>
        /// Single-slot semaphore around _semalar. It is held only while the dictionary is read or
        /// written, never during the disk or network load, so concurrent misses for one product
        /// type each load the schema and the last one stored is kept.
        /// </summary>
        private static readonly SemaphoreSlim _kilit = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Local product data. AlanUret reaches it through YerelDeger, and BilesikUret uses Beden
        /// as a size candidate. Null or whitespace members count as missing.
        /// </summary>
        public sealed class YerelVeri
        {
            public string Renk;
            public string Beden;
            public string Marka;
            public string UrunKodu;
            public string Fiyat;
        }

        /// <summary>
        /// Shape of one part inside a compound field's item, as decided by ParcaTuruBul from the
        /// part's schema. Yok means the part cannot be handled and disqualifies the whole field
        /// from being compound. Duz is a bare scalar, Nesne an object with "value", Dizi an array
        /// of such objects, and Olcu a unit/value measurement.
        /// </summary>
        private enum ParcaTuru
        {
            Yok = 0,
            Duz = 1,
            Nesne = 2,
            Dizi = 3,
            Olcu = 4,
            /// <summary>
            /// Numeric "id" parts are never asked about or reported missing. SanalOge, BilesikUret
            /// and AltAlanElleUygula set them to 1.
            /// </summary>
            Kimlik = 5
        }

        public static Task<JObject> SemaGetirPublicAsync(AmazonApiClient api, string productType, CancellationToken ct)
        {
            // Returns null for a blank product type, or when neither the disk copy nor the network
            // yields a schema.
            return SemaGetirAsync(api, productType, ct);
        }

        private static string DegerBul(Dictionary<string, string> birinci, Dictionary<string, string> ikinci, string anahtar)
        {
            string deger;
            // A value that is present but whitespace-only counts as absent, so an empty operator
            // entry does not hide a value from the second dictionary. Either dictionary may be
            // null.
            if (birinci != null && birinci.TryGetValue(anahtar, out deger) && !string.IsNullOrWhiteSpace(deger)) return deger;
            if (ikinci != null && ikinci.TryGetValue(anahtar, out deger) && !string.IsNullOrWhiteSpace(deger)) return deger;
            return null;
        }

        public static bool BilesikUrunOzgu(string alt)
        {
            // Null is turned into "" so Contains gets a non-null key; "" is not in the set, so the
            // result is false.
            return _bilesikUrunOzgu.Contains(alt ?? "");
        }

        public static bool SistemAlaniMi(string ad)
        {
            // Blank names count as system fields, so every caller skips them. The prefix test
            // below covers all numbered other_product_image_locator variants without listing each
            // one.
            if (string.IsNullOrWhiteSpace(ad)) return true;
            return _sistemAlanlari.Contains(ad) || ad.StartsWith("other_product_image_locator", StringComparison.Ordinal);
        }

        public static bool AlanTamamMi(JObject sema, string ad, JObject attrs)
        {
            // A field is complete when it exists and is not a shell holding only
            // marketplace_id/language_tag. A compound field must also have a value in every
            // required non-id part, and every filled part must pass the schema rules. Example: a
            // compound with size filled but a required size_class empty returns false in the first
            // loop.
            var mevcut = attrs?[ad];
            if (mevcut == null || KabukMu(mevcut)) return false;
            // Non-compound fields are judged by presence alone; their inner shape is not checked
            // here.
            if (BilesikAltAlanlar(sema, ad) == null) return true;

            var altProps = BilesikAltProps(sema, ad);
            // The whole attrs object is passed so that conditional rules can see the values of
            // other fields. Id parts are skipped because they are filled with 1 automatically.
            foreach (var alt in BilesikZorunluAltlar(sema, ad, attrs))
            {
                if (ParcaTuruBul(alt, altProps?[alt] as JObject) != ParcaTuru.Kimlik
                    && AltAlanDegeri(attrs, ad, alt).Length == 0)
                    return false;
            }
            // This loop checks every part, not only the required ones, so an optional part holding
            // a value the rules forbid also makes the field incomplete.
            foreach (var alt in BilesikAltAlanlar(sema, ad))
            {
                if (!ParcaGecerliMi(sema, ad, alt, attrs)) return false;
            }
            return true;
        }

        // Amazon'un hata mesajlarındaki "attributeNames" alanından istenen alanlar.
        public static List<string> IstenenAlanlar(JArray issues)
        {
            // Collects names from each issue's attributeNames array in first-seen order, dropping
            // blanks, system fields and duplicates. A null issues array yields an empty list.
            var sonuc = new List<string>();
            foreach (var issue in issues ?? new JArray())
            {
                foreach (var x in issue?["attributeNames"] as JArray ?? new JArray())
                {
                    string ad = x?.ToString();
                    if (!string.IsNullOrWhiteSpace(ad) && !SistemAlaniMi(ad) && !sonuc.Contains(ad)) sonuc.Add(ad);
                }
            }
            return sonuc;
        }

        // Amazon'un reddetme mesajlarını ilgili isteklerin başlığına ekler.
        public static void AmazonUyarisiEkle(List<AmazonAiDoldurucu.AlanIstek> istekler, JArray issues)
        {
            // Nothing changes unless both the requests and the issues are given.
            if (istekler == null || issues == null) return;
            // Messages are grouped by attribute name, trimmed, cut to 220 characters and stored
            // once per name. A rejection listed under several issues is therefore appended only
            // once.
            var mesajlar = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var issue in issues)
            {
                string mesaj = issue?["message"]?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(mesaj)) continue;
                if (mesaj.Length > 220) mesaj = mesaj.Substring(0, 220);
                foreach (var x in issue["attributeNames"] as JArray ?? new JArray())
                {
                    string ad = x?.ToString();
                    if (string.IsNullOrWhiteSpace(ad)) continue;
                    List<string> liste;
                    if (!mesajlar.TryGetValue(ad, out liste)) mesajlar[ad] = liste = new List<string>();
                    if (!liste.Contains(mesaj)) liste.Add(mesaj);
                }
            }
            foreach (var istek in istekler)
            {
                // Compound part requests are named "field|part". The text before the first '|' is
                // the top-level field that Amazon names, so every part request of a rejected field
                // gets the same warning.
                string ust = (istek.Ad ?? "").Split('|')[0];
                List<string> liste;
                if (mesajlar.TryGetValue(ust, out liste))
                    istek.Baslik = istek.Baslik + " — Amazon bu alanı reddetti: " + string.Join(" / ", liste);
            }
        }

        // İçinde yalnız marketplace_id/language_tag kalmış boş alanları siler.
        public static int KabuklariAyikla(JObject attrs)
        {
            if (attrs == null) return 0;
            // The names are collected into a list before any removal, because removing from the
            // JObject while enumerating Properties() would break the enumeration. The method
            // returns how many were removed, and 0 for null attrs.
            var kabuklar = attrs.Properties().Where(p => KabukMu(p.Value)).Select(p => p.Name).ToList();
            foreach (var ad in kabuklar) attrs.Remove(ad);
            return kabuklar.Count;
        }

        // Ölçü alanlarında eksik "unit" değerlerini tamamlar.
        public static int BirimleriTamamla(JObject sema, JObject attrs)
        {
            // Each attribute is walked together with its schema property. Attributes with no
            // schema property get a null schema and stay unchanged.
            var ozellikler = sema?["properties"] as JObject;
            if (ozellikler == null || attrs == null) return 0;
            int sayi = 0;
            // ToList takes a snapshot of the properties, because BirimTamamla rewrites values in
            // place.
            foreach (var p in attrs.Properties().ToList())
                sayi += BirimTamamla(p.Value, ozellikler[p.Name] as JObject);
            return sayi;
        }

        private static int BirimTamamla(JToken deger, JObject sema)
        {
            if (deger == null || sema == null) return 0;
            int sayi = 0;

            // Arrays are walked with the schema's "items", so every element of a multi-valued
            // attribute is handled with the same element schema.
            var dizi = deger as JArray;
            if (dizi != null)
            {
                var ogeSema = sema["items"] as JObject;
                foreach (var oge in dizi) sayi += BirimTamamla(oge, ogeSema);
                return sayi;
            }

            var obj = deger as JObject;
            var props = sema["properties"] as JObject;
            if (obj == null || props == null) return 0;

            // A unit is added only when the schema has a "unit" property, the object has a scalar
            // "value" and its own unit is missing or blank. An existing unit is never overwritten.
            var birimSema = props["unit"] as JObject;
            var degerTok = obj["value"] as JValue;
            string mevcutBirim = obj["unit"]?.ToString()?.Trim() ?? "";
            if (birimSema != null && degerTok != null && mevcutBirim.Length == 0)
            {
                var izinli = EnumListesi(birimSema);
                string metin = degerTok.ToString().Trim();
                string birim = null;
                // The whole text must be a number with an optional ',' or '.' fraction, followed
                // by an optional suffix that holds no whitespace or digits. "12,5 cm" gives "12,5"
                // and "cm". "27 x 20" does not match because text follows the "x", so that value
                // gets no unit.
                var m = Regex.Match(metin, @"^([0-9]+(?:[.,][0-9]+)?)\s*([^\s0-9]*)$");
                if (m.Success)
                {
                    // A trailing dot is dropped so that "cm." still matches the abbreviation
                    // table.
                    string kisaltma = m.Groups[2].Value.Trim().TrimEnd('.');
                    string kis;
                    // When the suffix maps to an allowed unit, the value is rewritten without it.
                    // "12,5 cm" becomes value 12.5 for a number schema, 12 for an integer schema
                    // because the cast to long truncates, and the text "12.5" for any other value
                    // type.
                    if (kisaltma.Length > 0 && _birimKisaltmalari.TryGetValue(kisaltma, out kis)
                        && (izinli == null || izinli.Any(x => x?.ToString() == kis)))
                    {
                        birim = kis;
                        string sayiMetni = m.Groups[1].Value.Replace(',', '.');
                        string tip = (props["value"] as JObject)?["type"]?.ToString();
                        decimal dec;
                        if ((tip == "number" || tip == "integer")
                            && decimal.TryParse(sayiMetni, NumberStyles.Number, CultureInfo.InvariantCulture, out dec))
                            obj["value"] = tip == "integer" ? new JValue((long)dec) : new JValue(dec);
                        else
                            obj["value"] = sayiMetni;
                    }
                    else if (kisaltma.Length == 0 && izinli != null && izinli.Count > 0)
                    {
                        // A bare number with no suffix gets the first unit in _birimOnceligi that
                        // the schema allows, or else the schema's first unit, and the value is
                        // left as it is. Example: allowed ["inches","centimeters"] gives
                        // "centimeters".
                        birim = _birimOnceligi.FirstOrDefault(b => izinli.Any(x => x?.ToString() == b))
                            ?? izinli[0]?.ToString();
                    }
                }
                // An unknown suffix such as "pcs", or a known one that the schema does not allow,
                // leaves birim null, so the object is not changed and is not counted.
                if (!string.IsNullOrWhiteSpace(birim))
                {
                    obj["unit"] = birim;
                    sayi++;
                }
            }

            // Other members of the object are then visited with their own schema, so measurements
            // nested in sub-objects are completed too. Their counts are added to the total.
            foreach (var p in obj.Properties().ToList())
            {
                if (p.Name != "unit" && p.Name != "value")
                    sayi += BirimTamamla(p.Value, props[p.Name] as JObject);
            }
            return sayi;
        }

        // Yapay zekânın bileşik alan cevabıyla çelişen (izinli kodları daraltan) diğer alanları bulur.
        public static List<KeyValuePair<string, string>> CatisanAlanlar(JObject sema, JObject attrs, Dictionary<string, string> degerler)
        {
            // For each AI answer keyed "field|part", the answer is mapped to a schema code and
            // written into a copy of attrs, and the codes the rules then allow for that part are
            // computed. If the code is forbidden, each other non-system attribute is removed from
            // the copy in turn. Any attribute whose removal lets the code through, or lifts the
            // restriction entirely, is reported with the label "field title › part title = code".
            // Each attribute is reported at most once.
            var sonuc = new List<KeyValuePair<string, string>>();
            if (sema?["properties"] == null || attrs == null || degerler == null) return sonuc;

            var eklenen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in degerler.ToList())
            {
                int ayrac = kv.Key.IndexOf('|');
                // Keys with no '|', or with '|' as the first character, are plain field answers
                // and are not checked here.
                if (ayrac <= 0) continue;
                string ad = kv.Key.Substring(0, ayrac);
                string alt = kv.Key.Substring(ayrac + 1);
                if (BilesikAltAlanlar(sema, ad) == null) continue;

                var ap = BilesikAltProps(sema, ad)?[alt] as JObject;
                if (ap == null) continue;

                string kod = ParcaEslestir(sema, ad, alt, kv.Value);
                // Answers that map to no code, or that already equal the stored part value, cannot
                // bring in a new conflict, so they are skipped.
                if (kod == null || AltAlanDegeri(attrs, ad, alt) == kod) continue;

                // The test runs on a deep clone, so attrs is never changed here. Only the field's
                // first item is kept, in a one-item array that holds the candidate part.
                var deneme = (JObject)attrs.DeepClone();
                var oge = (deneme[ad] as JArray)?.First as JObject ?? new JObject();
                ParcaDegeriYaz(oge, alt, ap, ParcaTuruBul(alt, ap), kod);
                deneme[ad] = new JArray(oge);

                var izin = IzinliKodlar(sema, ad, alt, deneme);
                // A null result (no restriction), an empty set or a set that contains the code
                // means there is no conflict for this answer.
                if (izin == null || izin.Count == 0 || izin.Contains(kod)) continue;

                foreach (var p in attrs.Properties().ToList())
                {
                    string n = p.Name;
                    if (n == ad || SistemAlaniMi(n) || eklenen.Contains(n)) continue;
                    // Each removal test starts from a fresh clone of the candidate copy, so
                    // attributes are tested one at a time and not cumulatively.
                    var cikarilmis = (JObject)deneme.DeepClone();
                    cikarilmis.Remove(n);
                    var izin2 = IzinliKodlar(sema, ad, alt, cikarilmis);
                    if (izin2 == null || izin2.Contains(kod))
                    {
                        eklenen.Add(n);
                        string baslik = (sema["properties"][ad]?["title"]?.ToString() ?? ad) + " › " + AltAlanBasligi(sema, ad, alt);
                        sonuc.Add(new KeyValuePair<string, string>(n, baslik + " = " + kod));
                    }
                }
            }
            return sonuc;
        }

        public static async Task<int> TamamlaAsync(AmazonApiClient api, string productType, JObject govde, YerelVeri veri,
            string urunAdi, string aciklama, Dictionary<string, string> aiTum, Action<string> log, CancellationToken ct, int enCokTur = 2)
        {
            // Runs up to enCokTur + 2 rounds, which is four by default. Each round fills fields
            // locally. If AI answers in aiTum now conflict with other attributes, those attributes
            // are asked about again and a new round starts. Otherwise the method stops when
            // nothing is missing, or it asks about missing fields not asked before and merges the
            // answers into aiTum, which is changed in place. The return value counts only requests
            // from the missing-field step.
            int soruldu = 0;
            // Each request name is sent at most once per call, so a field the AI keeps failing on
            // ends the loop instead of being asked again.
            var sorulanlar = new HashSet<string>(StringComparer.Ordinal);
            // Plays the same role for conflicting attributes: a conflict on one attribute is asked
            // about again at most once per call.
            var catisanSorulan = new HashSet<string>(StringComparer.Ordinal);
            var sema = await SemaGetirAsync(api, productType, ct).ConfigureAwait(false);
            var attrs = govde?["attributes"] as JObject;

            for (int tur = 0; tur < enCokTur + 2; tur++)
            {
                var sonuc = await ZorunlulariDoldurAsync(api, productType, govde, veri, ct, aiTum).ConfigureAwait(false);

                if (sema != null && attrs != null)
                {
                    // Add inside the Where marks each name as handled while it filters, and
                    // returns false for names handled in an earlier round, which drops them.
                    var catisanlar = CatisanAlanlar(sema, attrs, aiTum).Where(c => catisanSorulan.Add(c.Key)).ToList();
                    if (catisanlar.Count > 0)
                    {
                        var adlar = catisanlar.Select(c => c.Key).ToList();
                        log?.Invoke("[YZ ÇELİŞKİ] " + urunAdi + " → yapay zekânın cevabıyla çelişen alan yeniden soruluyor: "
                            + string.Join(" | ", catisanlar.Select(c => c.Key + "=" + attrs[c.Key]?.ToString(Newtonsoft.Json.Formatting.None) + " ↔ " + c.Value)));

                        // Each old value is saved, and the attribute is removed together with
                        // every AI answer keyed by its name or "name|part". The next fill
                        // therefore cannot rebuild the same conflicting value from stale answers.
                        var eskiler = new Dictionary<string, JToken>(StringComparer.Ordinal);
                        foreach (var ad in adlar)
                        {
                            eskiler[ad] = attrs[ad]?.DeepClone();
                            attrs.Remove(ad);
                            foreach (var k in aiTum.Keys.Where(k => k == ad || k.StartsWith(ad + "|", StringComparison.Ordinal)).ToList())
                                aiTum.Remove(k);
                        }

                        // Requests are built against attrs without the removed fields. Each one is
                        // tagged with the compound choice it has to agree with.
                        var istekler = AlanIstekleriKur(sema, adlar, attrs);
                        foreach (var istek in istekler)
                        {
                            string ust = (istek.Ad ?? "").Split('|')[0];
                            string uyum = catisanlar.Where(c => c.Key == ust).Select(c => c.Value).FirstOrDefault();
                            if (uyum != null)
                                istek.Baslik = istek.Baslik + " — şu seçimle uyumlu olmalı: " + uyum;
                        }

                        var cevap = await AmazonAiDoldurucu.OnerAlAsync(urunAdi, productType, istekler, log, ct, aciklama).ConfigureAwait(false);
                        log?.Invoke("[YZ ÇELİŞKİ] " + urunAdi + " → yanıt: " + string.Join(" | ", cevap.Select(kv => kv.Key + "=" + kv.Value)));
                        foreach (var kv in cevap) aiTum[kv.Key] = kv.Value;

                        // DegerUygula writes the new answers. Any attribute still unset afterwards
                        // gets its saved value back, so asking again never loses a value.
                        DegerUygula(sema, attrs, adlar, aiTum, veri);
                        foreach (var eski in eskiler)
                        {
                            if (attrs[eski.Key] == null && eski.Value != null) attrs[eski.Key] = eski.Value;
                        }
                        // A new round refills the fields and checks for conflicts again before
                        // missing fields are considered.
                        continue;
                    }
                }

                // Kalan holds the descriptions of fields still missing after this round's fill; an
                // empty list means the body is complete.
                if (sonuc.Kalan.Count == 0) return soruldu;

                var yeniIstekler = new List<AmazonAiDoldurucu.AlanIstek>();
                // Missing fields are computed again from the schema, and only names not asked
                // before are kept.
                foreach (var istek in await EksikZorunluAlanlarAsync(api, productType, govde, ct).ConfigureAwait(false))
                {
                    if (sorulanlar.Add(istek.Ad)) yeniIstekler.Add(istek);
                }
                if (yeniIstekler.Count == 0)
                {
                    log?.Invoke("[YZ TAMAMLA] " + urunAdi + " → hâlâ eksik ama sorulacak yeni alan yok: " + string.Join(" | ", sonuc.Kalan));
                    return soruldu;
                }

                log?.Invoke("[YZ TAMAMLA] " + urunAdi + " → yapay zekâya soruluyor: " + string.Join(", ", yeniIstekler.Select(i => i.Ad)));
                var yanit = await AmazonAiDoldurucu.OnerAlAsync(urunAdi, productType, yeniIstekler, log, ct, aciklama).ConfigureAwait(false);
                soruldu += yeniIstekler.Count;
                log?.Invoke("[YZ TAMAMLA] " + urunAdi + " → yanıt: " + string.Join(" | ", yanit.Select(kv => kv.Key + "=" + kv.Value)));
                // An empty AI reply leaves the loop early, and the final fill below still runs.
                if (yanit.Count == 0) break;
                foreach (var kv in yanit) aiTum[kv.Key] = kv.Value;
            }

            // The loop can end right after merging answers, so one more fill applies them. Its
            // returned counts are not used.
            await ZorunlulariDoldurAsync(api, productType, govde, veri, ct, aiTum).ConfigureAwait(false);
            return soruldu;
        }

        // Operatörün ürün tipi için kaydettiği değerler ("Tip Özellikleri").
        private static async Task<Dictionary<string, string>> KullaniciDegerleriAlAsync(string productType)
        {
            // Reads the operator values saved under "tip_ozellik::" plus the trimmed product type,
            // stored as one JSON object of name → value. Values are trimmed and blanks dropped.
            // Keys may be plain field names or "field|part" for compound parts. Any read or parse
            // failure yields an empty dictionary.
            var sonuc = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                string veri = await AmazonYerelDb.GenelAyarOkuAsync("tip_ozellik::" + (productType ?? "").Trim(), "").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(veri))
                {
                    foreach (var p in JObject.Parse(veri).Properties())
                    {
                        string deger = p.Value?.ToString();
                        if (!string.IsNullOrWhiteSpace(deger)) sonuc[p.Name] = deger.Trim();
                    }
                }
            }
            catch { /* okunamadıysa boş */ }
            return sonuc;
        }

        public static async Task<(int Doldurulan, List<string> Kalan)> ZorunlulariDoldurAsync(AmazonApiClient api, string productType,
            JObject govde, YerelVeri veri, CancellationToken ct, Dictionary<string, string> ekDegerler = null)
        {
            // Fills missing fields in govde["attributes"] in place and returns how many were
            // filled, along with readable descriptions of the fields still missing. The candidates
            // are the schema's required list, then the learned fields, then conditionally required
            // non-system fields. For the same key an operator value takes priority over
            // ekDegerler, and fields that are already complete are never touched.
            var eksikler = new List<string>();
            int doldurulan = 0;

            var sema = await SemaGetirAsync(api, productType, ct).ConfigureAwait(false);
            // Without a schema, attributes, required list or properties the result is (0, empty
            // list), so nothing is reported missing even though nothing was checked.
            if (sema == null) return (0, eksikler);

            var attrs = govde?["attributes"] as JObject;
            var zorunlular = sema["required"] as JArray;
            var ozellikler = sema["properties"] as JObject;
            if (attrs == null || zorunlular == null || ozellikler == null) return (0, eksikler);

            // Leftover shells are dropped first, so a field that cannot be built ends up absent
            // instead of being sent as a marketplace-only placeholder.
            KabuklariAyikla(attrs);

            var kullanici = await KullaniciDegerleriAlAsync(productType).ConfigureAwait(false);
            SonKullaniciDegerSayisi = kullanici.Count;

            // Holds only the schema's own required names. The fallback below uses it so that only
            // learned or conditional fields unknown to the schema get a plain value object.
            var tepeListe = new HashSet<string>(StringComparer.Ordinal);
            var adaylar = new List<string>();
            foreach (var z in zorunlular)
            {
                string alan = z?.ToString();
                if (!string.IsNullOrWhiteSpace(alan) && tepeListe.Add(alan)) adaylar.Add(alan);
            }
            foreach (var alan in await OgrenilmisAlanlarAlAsync(productType).ConfigureAwait(false))
            {
                if (!adaylar.Contains(alan)) adaylar.Add(alan);
            }

            // This closure writes the field and also records misses. doldurulan adds up over both
            // passes, but eksikler is cleared at the start of each pass, so only the second pass's
            // misses are returned.
            Action<string> doldur = ad =>
            {
                if (string.IsNullOrWhiteSpace(ad) || AlanTamamMi(sema, ad, attrs)) return;

                string hamDeger = null;
                kullanici.TryGetValue(ad, out hamDeger);
                // For plain fields the AI value is used only when there is no operator value.
                // Compound parts follow the same priority through DegerBul.
                if (string.IsNullOrWhiteSpace(hamDeger) && ekDegerler != null) ekDegerler.TryGetValue(ad, out hamDeger);

                var prop = ozellikler[ad] as JObject;
                List<string> eksikAltlar = null;
                // A field with no schema property yields null here, a compound field goes to
                // BilesikUret and reports its missing parts, and any other field goes to AlanUret.
                JToken deger = prop == null ? null
                    : (BilesikAltAlanlar(sema, ad) != null
                        ? BilesikUret(sema, ad, prop, veri, attrs, alt => DegerBul(kullanici, ekDegerler, ad + "|" + alt), out eksikAltlar)
                        : AlanUret(ad, prop, veri, hamDeger));

                // Şemada olmayan (öğrenilmiş) alan, operatör değeri varsa düz "value" olarak gider.
                if (deger == null && prop == null && !tepeListe.Contains(ad) && !string.IsNullOrWhiteSpace(hamDeger))
                    deger = new JArray(new JObject
                    {
                        ["value"] = hamDeger.Trim(),
                        ["language_tag"] = "tr_TR",
                        ["marketplace_id"] = "A33AVAJ2PDY3EV"
                    });

                // A compound that still lacks parts is written anyway so that its chosen parts are
                // kept, but it is reported as missing and not counted.
                if (deger != null)
                {
                    attrs[ad] = deger;
                    if (eksikAltlar == null || eksikAltlar.Count == 0)
                    {
                        doldurulan++;
                        return;
                    }
                }

                string baslik = prop?["title"]?.ToString();
                // Compound fields list the titles of their missing parts. Other fields appear as
                // "name (title)", or as the bare name when the title is empty or equals the name.
                string metin = eksikAltlar != null && eksikAltlar.Count > 0
                    ? BilesikEksikMetni(sema, ad, eksikAltlar)
                    : (string.IsNullOrWhiteSpace(baslik) || baslik == ad ? ad : ad + " (" + baslik + ")");
                // Measurement fields also get a hint that dimensions can be entered through the
                // Tip Özellikleri button.
                if (OlcuAlaniMi(prop))
                    metin += " → AI dolduramadıysa Tip Özellikleri düğmesinden girilebilir (örn. 27 x 20 x 1 cm)";
                eksikler.Add(metin);
            };

            // İki geçiş: ilk geçişte doldurulanlar yeni koşullu zorunluları tetikleyebilir.
            for (int gecis = 0; gecis < 2; gecis++)
            {
                // Conditionally required fields are worked out again from attrs as the first pass
                // left them, so a value written in the first pass can bring new fields into the
                // second.
                eksikler.Clear();
                var liste = new List<string>(adaylar);
                foreach (var k in KosulluZorunlular(sema, attrs))
                {
                    if (!liste.Contains(k) && !SistemAlaniMi(k)) liste.Add(k);
                }
                // Plain fields are filled before compound ones, so a compound can read values the
                // plain step just wrote, such as size[0].value, and conditional rules see them.
                foreach (var a in liste)
                {
                    if (BilesikAltAlanlar(sema, a) == null) doldur(a);
                }
                foreach (var a in liste)
                {
                    if (BilesikAltAlanlar(sema, a) != null) doldur(a);
                }
            }

            // Units are completed last, so they cover values written by every source during this
            // call.
            BirimleriTamamla(sema, attrs);
            return (doldurulan, eksikler);
        }

        public static async Task<List<AmazonAiDoldurucu.AlanIstek>> EksikZorunluAlanlarAsync(AmazonApiClient api, string productType,
            JObject govde, CancellationToken ct)
        {
            // Builds AI questions for every candidate field that is not complete: the schema's
            // required list, learned fields, and conditionally required non-system fields.
            // Compound fields become one "field|part" request per part to ask. Plain fields become
            // a single request with the schema title and the enum codes from SecenekleriBul.
            // Unlike ZorunlulariDoldurAsync, this method does not read operator values and does
            // not change attrs.
            var sonuc = new List<AmazonAiDoldurucu.AlanIstek>();
            var sema = await SemaGetirAsync(api, productType, ct).ConfigureAwait(false);
            var attrs = govde?["attributes"] as JObject;
            var zorunlular = sema?["required"] as JArray;
            var ozellikler = sema?["properties"] as JObject;
            if (attrs == null || zorunlular == null || ozellikler == null) return sonuc;

            var adaylar = new List<string>();
            foreach (var z in zorunlular)
            {
                string alan = z?.ToString();
                if (!string.IsNullOrWhiteSpace(alan) && !adaylar.Contains(alan)) adaylar.Add(alan);
            }
            foreach (var alan in await OgrenilmisAlanlarAlAsync(productType).ConfigureAwait(false))
            {
                if (!adaylar.Contains(alan)) adaylar.Add(alan);
            }
            foreach (var alan in KosulluZorunlular(sema, attrs))
            {
                if (!adaylar.Contains(alan) && !SistemAlaniMi(alan)) adaylar.Add(alan);
            }

            foreach (var ad in adaylar)
            {
                if (string.IsNullOrWhiteSpace(ad) || AlanTamamMi(sema, ad, attrs)) continue;
                if (BilesikAltAlanlar(sema, ad) != null)
                {
                    sonuc.AddRange(BilesikIstekleri(sema, ad, attrs));
                    continue;
                }
                var prop = ozellikler[ad] as JObject;
                var istek = new AmazonAiDoldurucu.AlanIstek
                {
                    Ad = ad,
                    Baslik = prop?["title"]?.ToString() ?? ""
                };
                // Blank codes are dropped. A field with no enum gets a null choice list, which
                // leaves the answer as free text.
                var secenekler = SecenekleriBul(prop);
                if (secenekler != null && secenekler.Count > 0)
                {
                    istek.Secenekler = new List<string>();
                    foreach (var s in secenekler)
                    {
                        string deger = s?.ToString();
                        if (!string.IsNullOrWhiteSpace(deger)) istek.Secenekler.Add(deger);
                    }
                }
                sonuc.Add(istek);
            }
            return sonuc;
        }

        private static bool OlcuAlaniMi(JObject prop)
        {
            // True when any item property is an object that has both "unit" and "value", for
            // example an item whose length, width and height are each {unit, value}. It only adds
            // a hint to the missing-field text.
            var altProps = prop?.SelectToken("items.properties") as JObject;
            if (altProps == null) return false;
            foreach (var p in altProps.Properties())
            {
                var ap = p.Value as JObject;
                if (ap == null) continue;
                if (string.Equals(ap["type"]?.ToString(), "object", StringComparison.OrdinalIgnoreCase)
                    && ap.SelectToken("properties.unit") != null
                    && ap.SelectToken("properties.value") != null)
                    return true;
            }
            return false;
        }

        // allOf/if-then kurallarında mevcut değerlere göre geçerli dallardaki zorunlu (ve henüz boş) alanlar.
        public static List<string> KosulluZorunlular(JObject sema, JObject attrs)
        {
            // Walks every top-level allOf rule and its nested allOf rules, follows the then or
            // else branch that UstKosul selects from the current attrs, and collects the branch's
            // "required" names whose attribute is absent or a shell. Names keep schema order and
            // appear once.
            var sonuc = new List<string>();
            if (sema?["allOf"] == null || attrs == null) return sonuc;
            KuralGez(sema["allOf"], kural => GecerliDallar(kural, attrs, dal =>
            {
                foreach (var r in dal["required"] as JArray ?? new JArray())
                {
                    string ad = r?.ToString();
                    if (string.IsNullOrWhiteSpace(ad)) continue;
                    if ((attrs[ad] == null || KabukMu(attrs[ad])) && !sonuc.Contains(ad)) sonuc.Add(ad);
                }
            }));
            return sonuc;
        }

        // Koşullara bakmadan, tüm then/else dallarında geçen zorunlu alanlar.
        public static List<string> TumKosulluAdaylar(JObject sema)
        {
            var sonuc = new List<string>();
            // topla starts as null so that the lambda can call itself recursively.
            Action<JToken> topla = null;
            topla = dal =>
            {
                var obj = dal as JObject;
                if (obj == null) return;
                foreach (var r in obj["required"] as JArray ?? new JArray())
                {
                    string ad = r?.ToString();
                    if (!string.IsNullOrWhiteSpace(ad) && !sonuc.Contains(ad)) sonuc.Add(ad);
                }
                topla(obj["then"]);
                topla(obj["else"]);
                foreach (var x in obj["allOf"] as JArray ?? new JArray()) topla(x);
            };
            // No condition is evaluated here: required names come from every then and else branch,
            // nested ones included, so the list holds every field any rule could require. A
            // top-level rule's own "required" list is not read.
            KuralGez(sema?["allOf"], kural =>
            {
                topla(kural["then"]);
                topla(kural["else"]);
            });
            return sonuc;
        }

        // ==== ÖĞRENİLMİŞ ALAN LİSTESİ ====
        // Ürün tipi başına yerel veritabanına kaydedilir; sonraki doldurmalarda aday listesine eklenir.
        public static async Task<List<string>> OgrenilmisAlanlarAlAsync(string productType)
        {
            // Reads the JSON array saved under "tip_eksikleri::" plus the trimmed product type,
            // and keeps the distinct non-blank names in stored order. Any failure yields an empty
            // list, so a storage problem never stops filling.
            var sonuc = new List<string>();
            try
            {
                string veri = await AmazonYerelDb.GenelAyarOkuAsync("tip_eksikleri::" + (productType ?? "").Trim(), "").ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(veri))
                {
                    foreach (var x in JArray.Parse(veri))
                    {
                        string deger = x?.ToString();
                        if (!string.IsNullOrWhiteSpace(deger) && !sonuc.Contains(deger)) sonuc.Add(deger);
                    }
                }
            }
            catch { /* okunamadıysa boş */ }
            return sonuc;
        }

        public static async Task OgrenilmisAlanlariKaydetAsync(string productType, IEnumerable<string> alanlar)
        {
            try
            {
                // New names are appended to the stored list without duplicates, and the list is
                // written back only when something was added. Every error is swallowed.
                if (alanlar == null) return;
                var mevcut = await OgrenilmisAlanlarAlAsync(productType).ConfigureAwait(false);
                bool degisti = false;
                foreach (var alan in alanlar)
                {
                    if (string.IsNullOrWhiteSpace(alan)) continue;
                    if (!mevcut.Contains(alan)) { mevcut.Add(alan); degisti = true; }
                }
                if (!degisti) return;

                var dizi = new JArray();
                foreach (var a in mevcut) dizi.Add(a);
                await AmazonYerelDb.GenelAyarYazAsync("tip_eksikleri::" + (productType ?? "").Trim(), dizi.ToString(Newtonsoft.Json.Formatting.None)).ConfigureAwait(false);
            }
            catch { /* kaydedilemediyse önceki öğrenme hâlâ geçerli */ }
        }

        // Verilen alanlar için yapay zekâya gidecek soruları kurar.
        public static List<AmazonAiDoldurucu.AlanIstek> AlanIstekleriKur(JObject sema, IEnumerable<string> alanAdlari, JObject attrs = null)
        {
            // Builds the same request shapes as EksikZorunluAlanlarAsync, but for the given names
            // and without any completeness check, so plain fields are asked about whatever they
            // hold now. TamamlaAsync uses it when it asks about conflicting attributes again. For
            // compound fields, attrs decides which parts are asked.
            var sonuc = new List<AmazonAiDoldurucu.AlanIstek>();
            var properties = sema?["properties"] as JObject;
            foreach (var ad in alanAdlari)
            {
                if (string.IsNullOrWhiteSpace(ad)) continue;
                // Bileşik (çok parçalı) nesne alanlarında sorular alt alan başlığıyla kurulur.
                if (BilesikAltAlanlar(sema, ad) != null)
                { sonuc.AddRange(BilesikIstekleri(sema, ad, attrs)); continue; }
                var prop = properties?[ad] as JObject;
                var istek = new AmazonAiDoldurucu.AlanIstek
                {
                    Ad = ad,
                    Baslik = prop?["title"]?.ToString() ?? ""
                };
                var secenekler = SecenekleriBul(prop);
                if (secenekler != null && secenekler.Count > 0)
                {
                    istek.Secenekler = new List<string>();
                    foreach (var s in secenekler)
                    {
                        string deger = s?.ToString();
                        if (!string.IsNullOrWhiteSpace(deger)) istek.Secenekler.Add(deger);
                    }
                }
                sonuc.Add(istek);
            }
            return sonuc;
        }

        // ---------- Değer uygulama ----------
        // Kullanıcı / AI değerlerini mevcut attrs'a işler. Zaten tamam olan alanlara dokunulmaz.
        public static (int Doldurulan, List<string> Kalan) DegerUygula(JObject sema, JObject attrs,
            IEnumerable<string> alanAdlari, Dictionary<string, string> degerler, YerelVeri veri)
        {
            // Applies the given values, keyed by field or by "field|part", to the listed fields
            // that are not complete, using the same builders as ZorunlulariDoldurAsync, and then
            // completes units. It returns the count filled and the fields still missing: plain
            // names, or compound text that lists the missing parts. Operator values are not read
            // here, and a field unknown to the schema gets a plain value object whenever a value
            // is given.
            int doldurulan = 0;
            var kalan = new List<string>();

            var properties = sema?["properties"] as JObject;
            foreach (var ad in alanAdlari)
            {
                if (string.IsNullOrWhiteSpace(ad)) continue;
                if (AlanTamamMi(sema, ad, attrs)) continue;

                string hamDeger = null;
                if (degerler != null) degerler.TryGetValue(ad, out hamDeger);
                var prop = properties?[ad] as JObject;
                List<string> bilesikEksikAltlar = null;
                // When no value is given for a plain field, AlanUret falls back to local product
                // data through YerelDeger.
                JToken deger = prop == null ? null
                    : (BilesikAltAlanlar(sema, ad) != null
                        ? BilesikUret(sema, ad, prop, veri, attrs, alt => DegerBul(degerler, null, ad + "|" + alt), out bilesikEksikAltlar)
                        : AlanUret(ad, prop, veri, hamDeger));

                // Şemanın bilmediği alan, değer varsa düz "value" olarak gider.
                if (deger == null && prop == null && !string.IsNullOrWhiteSpace(hamDeger))
                    deger = new JArray(new JObject
                    {
                        ["value"] = hamDeger.Trim(),
                        ["language_tag"] = "tr_TR",
                        ["marketplace_id"] = "A33AVAJ2PDY3EV"
                    });

                if (deger != null)
                {
                    attrs[ad] = deger;
                    if (bilesikEksikAltlar != null && bilesikEksikAltlar.Any())
                    {
                        // Parça eksik kaldı → alan eksikler listesine eksik parçalarıyla yazılır.
                        kalan.Add(BilesikEksikMetni(sema, ad, bilesikEksikAltlar));
                    }
                    else doldurulan++;
                }
                else kalan.Add(ad);
            }

            BirimleriTamamla(sema, attrs); // eksik birimleri tamamla
            return (doldurulan, kalan);
        }

        private static JArray SecenekleriBul(JObject prop)
        {
            // The item's "value" property is checked for choices first. Otherwise the property
            // DegerAltAlaniBul picks is used, through HedefDegerOzelligi. The result is null when
            // the item has no properties or no enum is found.
            var altProps = prop?.SelectToken("items.properties") as JObject;
            if (altProps == null) return null;
            var secenekler = EnumListesi(altProps["value"] as JObject);
            if (secenekler != null) return secenekler;
            string hedef = DegerAltAlaniBul(altProps);
            if (hedef == null) return null;
            return EnumListesi(HedefDegerOzelligi(altProps, hedef));
        }

        private static JObject HedefDegerOzelligi(JObject altProps, string hedef)
        {
            // The target property is returned when it has an enum, otherwise its nested
            // items.properties.value, otherwise the property itself. A nested array of {value}
            // objects therefore yields the inner value schema.
            var ap = altProps?[hedef] as JObject;
            if (ap == null) return null;
            if (EnumListesi(ap) != null) return ap;
            return ap.SelectToken("items.properties.value") as JObject ?? ap;
        }

        // Değerin yazılacağı alt alanı bulur (value / standardized_values / material / enumlu ilk alt alan).
        private static string DegerAltAlaniBul(JObject altProps)
        {
            if (altProps == null) return null;
            if (altProps["value"] != null) return "value";
            if (altProps["standardized_values"] != null) return "standardized_values";
            if (altProps["material"] != null) return "material";

            // Each later scan runs only when the earlier ones found nothing, and within a scan the
            // first property in schema order wins. Example: item properties {marketplace_id, type
            // with an enum} return "type".
            foreach (var p in altProps.Properties())
            {
                if (EnumListesi(p.Value as JObject) != null) return p.Name;
            }
            foreach (var p in altProps.Properties())
            {
                if (p.Name == "marketplace_id" || p.Name == "language_tag") continue;
                if (EnumListesi((p.Value as JObject)?.SelectToken("items.properties.value") as JObject) != null) return p.Name;
            }
            foreach (var p in altProps.Properties())
            {
                if (p.Name == "marketplace_id" || p.Name == "language_tag") continue;
                if ((p.Value as JObject)?.SelectToken("items.properties.value") != null) return p.Name;
            }
            return null;
        }

        private static JObject BilesikAltProps(JObject sema, string ad)
        {
            // Follows properties.<ad>.items.properties and returns null if any step is missing.
            return ((sema?["properties"] as JObject)?[ad] as JObject)?.SelectToken("items.properties") as JObject;
        }

        private static ParcaTuru ParcaTuruBul(string alt, JObject ap)
        {
            // An object with "unit" is Olcu and one with "value" is Nesne. An array whose items
            // have "unit" is Olcu, and one whose items have "value" is Dizi. An object or array
            // lacking these is Yok. A part named "id" of integer or number type is Kimlik, and
            // every other part, including strings, enums and untyped parts, is Duz.
            if (ap == null) return ParcaTuru.Yok;
            string tip = ap["type"]?.ToString();
            if (tip == "object")
            {
                var props = ap["properties"] as JObject;
                if (props == null) return ParcaTuru.Yok;
                if (props["unit"] != null) return ParcaTuru.Olcu;
                if (props["value"] == null) return ParcaTuru.Yok;
                return ParcaTuru.Nesne;
            }
            if (tip == "array")
            {
                var props = ap.SelectToken("items.properties") as JObject;
                if (props == null) return ParcaTuru.Yok;
                if (props["unit"] != null) return ParcaTuru.Olcu;
                if (props["value"] == null) return ParcaTuru.Yok;
                return ParcaTuru.Dizi;
            }
            if (alt == "id" && (tip == "integer" || tip == "number")) return ParcaTuru.Kimlik;
            return ParcaTuru.Duz;
        }

        private static JObject ParcaDegerOzelligi(JObject ap, ParcaTuru t)
        {
            // Returns the schema of the scalar that carries the part's value. Duz, Kimlik and Yok
            // parts are their own value schema.
            if (t == ParcaTuru.Nesne) return ap?.SelectToken("properties.value") as JObject;
            if (t == ParcaTuru.Dizi) return ap?.SelectToken("items.properties.value") as JObject;
            if (t == ParcaTuru.Olcu)
            {
                var e = ap?["type"]?.ToString() == "array"
                    ? ap.SelectToken("items.properties.value")
                    : ap?.SelectToken("properties.value");
                return e as JObject;
            }
            return ap;
        }

        private static string OlcuVarsayilanBirim(JObject ap)
        {
            // Chooses from the part's allowed units, preferring _birimOnceligi order and otherwise
            // taking the first allowed unit. It returns null when the schema lists no units, and
            // is used only for the hint in AI questions.
            var birimTok = ap?["type"]?.ToString() == "array"
                ? ap.SelectToken("items.properties.unit")
                : ap?.SelectToken("properties.unit");
            var izinli = EnumListesi(birimTok as JObject);
            if (izinli == null || izinli.Count == 0) return null;
            return _birimOnceligi.FirstOrDefault(b => izinli.Any(x => x?.ToString() == b))
                ?? izinli[0]?.ToString();
        }

        // Yalnız marketplace_id/language_tag içeren boş alan mı?
        private static bool KabukMu(JToken attr)
        {
            // Only arrays whose first element is an object are checked. A first item with no
            // members, or with only marketplace_id/language_tag, is a shell. Non-arrays, empty
            // arrays and arrays that start with a scalar are not shells.
            var ilk = (attr as JArray)?.First as JObject;
            if (ilk == null) return false;
            return !ilk.Properties().Any(p => !_bilesikDisi.Contains(p.Name));
        }

        // Alan, birden fazla parçadan (en az biri enumlu) oluşan bileşik bir nesne mi?
        public static List<string> BilesikAltAlanlar(JObject sema, string ad)
        {
            // Fields whose item has value, value_with_tax or standardized_values are handled as
            // plain fields, so they return null here. Example: item {size with enum, size_class
            // with enum, marketplace_id} returns ["size","size_class"].
            var altProps = BilesikAltProps(sema, ad);
            if (altProps == null) return null;
            if (altProps["value"] != null || altProps["value_with_tax"] != null || altProps["standardized_values"] != null) return null;

            var sonuc = new List<string>();
            int enumlu = 0;
            foreach (var p in altProps.Properties())
            {
                if (_bilesikDisi.Contains(p.Name)) continue;
                var ap = p.Value as JObject;
                var tur = ParcaTuruBul(p.Name, ap);
                // A single part that cannot be classified makes the whole field non-compound.
                if (tur == ParcaTuru.Yok) return null;
                if (tur == ParcaTuru.Kimlik) continue;
                if (EnumListesi(ParcaDegerOzelligi(ap, tur)) != null) enumlu++;
                sonuc.Add(p.Name);
            }
            // At least two non-id parts are needed, and at least one of them must have an enum.
            // The names come back in schema order.
            if (sonuc.Count < 2 || enumlu < 1) return null;
            return sonuc;
        }

        private static void KuralGez(JToken liste, Action<JObject> ziyaret)
        {
            // Visits each object in the array and then its own allOf, depth first. It never enters
            // then or else branches, which GecerliDallar handles. Input that is not an array
            // visits nothing.
            foreach (var x in liste as JArray ?? new JArray())
            {
                var kural = x as JObject;
                if (kural == null) continue;
                ziyaret(kural);
                var hepsi = kural["allOf"] as JArray;
                if (hepsi != null) KuralGez(hepsi, ziyaret);
            }
        }

        private static void GecerliDallar(JObject kural, JObject attrs, Action<JObject> ziyaret)
        {
            // Rules without "if" visit nothing. Otherwise the then branch is taken when UstKosul
            // holds and the else branch when it does not, a missing branch ends the walk, and any
            // nested "if" and every allOf member inside the branch are visited and selected the
            // same way.
            if (kural?["if"] == null) return;
            var dal = (UstKosul(kural["if"], attrs) ? kural["then"] : kural["else"]) as JObject;
            if (dal == null) return;
            ziyaret(dal);
            if (dal["if"] != null) GecerliDallar(dal, attrs, ziyaret);
            var hepsi = dal["allOf"] as JArray;
            if (hepsi != null)
            {
                foreach (var x in hepsi)
                {
                    var alt = x as JObject;
                    if (alt == null) continue;
                    ziyaret(alt);
                    GecerliDallar(alt, attrs, ziyaret);
                }
            }
        }

        private static bool UstKosul(JToken kosul, JObject attrs)
        {
            // An if-schema is evaluated against the top-level attributes. anyOf, allOf and not,
            // checked in that order, decide the result by themselves, and any required/properties
            // next to them are ignored.
            var k = kosul as JObject;
            if (k == null) return false;

            var herhangi = k["anyOf"] as JArray;
            if (herhangi != null) return herhangi.Any(x => UstKosul(x, attrs));
            var hepsi = k["allOf"] as JArray;
            if (hepsi != null) return hepsi.All(x => UstKosul(x, attrs));
            if (k["not"] != null) return !UstKosul(k["not"], attrs);

            // Every required name must be present and not a shell.
            foreach (var r in k["required"] as JArray ?? new JArray())
            {
                var deger = attrs?[r.ToString()];
                if (deger == null || KabukMu(deger)) return false;
            }
            var props = k["properties"] as JObject;
            if (props != null)
            {
                foreach (var p in props.Properties())
                {
                    var deger = attrs?[p.Name];
                    if (deger != null && !DegerKosulu(deger, p.Value)) return false;
                }
            }
            // A condition with only "properties" holds when no present value contradicts it, even
            // if none of them is present. A condition with neither required nor properties never
            // holds.
            if (k["required"] == null) return props != null;
            return true;
        }

        private static bool DegerKosulu(JToken deger, JToken sema)
        {
            // JSON-schema-like matching of a value. Keywords this method does not handle, such as
            // pattern or minimum, always pass.
            var s = sema as JObject;
            if (s == null) return true;

            var herhangi = s["anyOf"] as JArray;
            if (herhangi != null) return herhangi.Any(x => DegerKosulu(deger, x));
            var hepsi = s["allOf"] as JArray;
            if (hepsi != null) return hepsi.All(x => DegerKosulu(deger, x));
            if (s["not"] != null) return !DegerKosulu(deger, s["not"]);

            // When an enum is present it alone decides the result: the value must be a scalar
            // whose text equals an entry exactly, so an array or object never matches.
            var en = s["enum"] as JArray;
            if (en != null)
                return deger is JValue && en.Any(x => string.Equals(x?.ToString(), deger.ToString(), StringComparison.Ordinal));

            var dizi = deger as JArray;
            // Example: [{"value":"x"}] against
            // {"contains":{"properties":{"value":{"enum":["x"]}}}} holds, because one element
            // matches. "items" requires every element to match.
            if (s["contains"] != null && (dizi == null || !dizi.Any(x => DegerKosulu(x, s["contains"])))) return false;
            if (s["items"] != null && dizi != null && !dizi.All(x => DegerKosulu(x, s["items"]))) return false;

            var obj = deger as JObject;
            var zorunlu = s["required"] as JArray;
            if (zorunlu != null)
            {
                if (obj == null) return false;
                foreach (var r in zorunlu)
                {
                    var v = obj[r.ToString()];
                    if (v == null || v.Type == JTokenType.Null || (v is JValue && v.ToString().Length == 0)) return false;
                }
            }
            var props = s["properties"] as JObject;
            if (props != null && obj != null)
            {
                foreach (var p in props.Properties())
                {
                    var v = obj[p.Name];
                    if (v != null && !DegerKosulu(v, p.Value)) return false;
                }
            }
            return true;
        }

        // Bileşik alanın mevcut öğesi; tek seçenekli parçalar ve kimlikler varsayılanla tamamlanmış hâli.
        private static JObject SanalOge(JObject sema, string ad, JObject attrs)
        {
            // Starts from a deep copy of the field's first item, or an empty object, then fills 1
            // into missing id parts and the only code into missing parts whose enum has exactly
            // one entry. Item-level if-rules therefore see values that will be filled
            // automatically, and attrs is not changed.
            var altProps = BilesikAltProps(sema, ad);
            var oge = ((attrs?[ad] as JArray)?.First as JObject)?.DeepClone() as JObject ?? new JObject();
            if (altProps == null) return oge;
            foreach (var p in altProps.Properties())
            {
                if (_bilesikDisi.Contains(p.Name) || oge[p.Name] != null) continue;
                var ap = p.Value as JObject;
                var tur = ParcaTuruBul(p.Name, ap);
                if (tur == ParcaTuru.Kimlik)
                {
                    oge[p.Name] = 1;
                }
                else
                {
                    var en = EnumListesi(ParcaDegerOzelligi(ap, tur));
                    if (en != null && en.Count == 1) ParcaDegeriYaz(oge, p.Name, ap, tur, en[0]?.ToString());
                }
            }
            return oge;
        }

        public static HashSet<string> BilesikZorunluAltlar(JObject sema, string ad, JObject attrs = null)
        {
            // The result is the union of part names required by the field's items.required and by
            // item-level if-rules, which are evaluated on SanalOge, both inside the field's schema
            // and under properties.<ad>.items of top-level allOf rules. It also includes the
            // .items.required and .contains.required lists of then/else branches selected from the
            // top-level attributes. marketplace_id and language_tag are removed from it.
            var zorunlu = new HashSet<string>(StringComparer.Ordinal);
            var prop = (sema?["properties"] as JObject)?[ad] as JObject;
            foreach (var r in prop?.SelectToken("items.required") as JArray ?? new JArray())
                zorunlu.Add(r.ToString());

            var oge = SanalOge(sema, ad, attrs);
            Action<JToken> ogeKurali = null;
            ogeKurali = ik =>
            {
                var kural = ik as JObject;
                if (kural == null) return;
                if (kural["if"] != null)
                {
                    // The then branch is taken only when the if-schema is non-empty and matches
                    // the virtual item; an empty "if" object selects else.
                    var dal = (DegerKosulu(oge, kural["if"]) && UstKosulVar(kural["if"]) ? kural["then"] : kural["else"]) as JObject;
                    foreach (var r in dal?["required"] as JArray ?? new JArray())
                        zorunlu.Add(r.ToString());
                    if (dal?["if"] != null) ogeKurali(dal);
                }
                var hepsi = kural["allOf"] as JArray;
                if (hepsi != null)
                {
                    foreach (var x in hepsi) ogeKurali(x);
                }
            };

            KuralGez(sema?["allOf"], kural =>
            {
                ogeKurali(kural.SelectToken("properties." + ad + ".items"));
                GecerliDallar(kural, attrs ?? new JObject(), dal =>
                {
                    foreach (var r in dal.SelectToken("properties." + ad + ".items.required") as JArray ?? new JArray())
                        zorunlu.Add(r.ToString());
                    foreach (var r in dal.SelectToken("properties." + ad + ".contains.required") as JArray ?? new JArray())
                        zorunlu.Add(r.ToString());
                });
            });
            ogeKurali(prop?["items"]);
            zorunlu.RemoveWhere(x => _bilesikDisi.Contains(x));
            return zorunlu;
        }

        private static bool UstKosulVar(JToken kosul)
        {
            // True only for an object that has at least one member.
            var k = kosul as JObject;
            return k != null && k.HasValues;
        }

        public static string AltAlanBasligi(JObject sema, string ad, string alt)
        {
            // Falls back to the raw part name when the schema gives no title.
            string baslik = (BilesikAltProps(sema, ad)?[alt] as JObject)?["title"]?.ToString();
            if (!string.IsNullOrWhiteSpace(baslik)) return baslik;
            return alt;
        }

        public static (List<string> Kodlar, List<string> Adlar) AltAlanSecenekleri(JObject sema, string ad, string alt)
        {
            // Returns parallel lists of codes and display names taken from the part's value
            // schema, or (null, null) when it has no enum.
            var ap = BilesikAltProps(sema, ad)?[alt] as JObject;
            var degerOzelligi = ParcaDegerOzelligi(ap, ParcaTuruBul(alt, ap));
            var secenekler = EnumListesi(degerOzelligi);
            if (secenekler == null || secenekler.Count == 0) return (null, null);

            var adlar = EnumAdlariListesi(degerOzelligi);
            var kodlar = new List<string>();
            var gorunenler = new List<string>();
            for (int i = 0; i < secenekler.Count; i++)
            {
                string kod = secenekler[i]?.ToString();
                // A blank or repeated code is skipped along with its display name, so the two
                // lists stay aligned by index. A missing display name becomes "".
                if (string.IsNullOrWhiteSpace(kod) || kodlar.Contains(kod)) continue;
                kodlar.Add(kod);
                gorunenler.Add((adlar != null && i < adlar.Count ? adlar[i]?.ToString() : null) ?? "");
            }
            return (kodlar, gorunenler);
        }

        public static string AltAlanDegeri(JObject attrs, string ad, string alt)
        {
            // The part is read from the field's first item: an object yields its "value", an array
            // the first element's "value", and a scalar itself. A missing part or JSON null yields
            // "", so callers test Length == 0. Example: {"size":[{"value":"m"}]} gives "m".
            var parca = ((attrs?[ad] as JArray)?.First as JObject)?[alt];
            var nesne = parca as JObject;
            if (nesne != null)
            {
                parca = nesne["value"];
            }
            else
            {
                var dizi = parca as JArray;
                if (dizi != null) parca = (dizi.First as JObject)?["value"];
            }
            if (parca != null && parca.Type != JTokenType.Null) return parca.ToString();
            return "";
        }

        private static void ParcaDegeriYaz(JObject oge, string alt, JObject ap, ParcaTuru t, string kod)
        {
            // The code is converted to the type of the part's value schema. Numbers accept ',' or
            // '.' as the decimal mark and integers are truncated, booleans parse "true"/"false",
            // and any text that fails to parse stays a string.
            string tip = ParcaDegerOzelligi(ap, t)?["type"]?.ToString();
            JToken deger;
            decimal dec;
            bool mantiksal;
            if ((tip == "integer" || tip == "number")
                && decimal.TryParse((kod ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out dec))
                deger = tip == "integer" ? new JValue((long)dec) : new JValue(dec);
            else if (tip == "boolean" && bool.TryParse(kod, out mantiksal))
                deger = new JValue(mantiksal);
            else
                deger = new JValue(kod);

            // Only Duz parts are stored bare. Nesne and object-shaped Olcu parts become an object
            // {value,...}, and every other kind becomes a one-element array of it.
            if (t == ParcaTuru.Duz)
            {
                oge[alt] = deger;
                return;
            }

            var kap = new JObject { ["value"] = deger };
            bool nesneMi = t == ParcaTuru.Nesne
                || (t == ParcaTuru.Olcu && ap?["type"]?.ToString() != "array");
            var props = nesneMi
                ? ap["properties"] as JObject
                : ap.SelectToken("items.properties") as JObject;
            // The helper members are added only when the wrapper's schema declares them.
            if (props?["language_tag"] != null) kap["language_tag"] = "tr_TR";
            if (props?["marketplace_id"] != null) kap["marketplace_id"] = "A33AVAJ2PDY3EV";
            // The unit is completed through BirimTamamla with a built schema holding the part's
            // properties. Example: code "12 cm" with a number value type does not parse, stays the
            // text "12 cm", and then becomes {"value":12,"unit":"centimeters"} when that unit is
            // allowed.
            if (t == ParcaTuru.Olcu && props != null)
                BirimTamamla(kap, new JObject { ["properties"] = props.DeepClone() });

            oge[alt] = nesneMi ? (JToken)kap : new JArray(kap);
        }

        // Ham değeri parçanın enum kodlarından birine eşler; serbest metin dalı varsa ham değeri kabul eder.
        private static string ParcaEslestir(JObject sema, string ad, string alt, string ham)
        {
            // Blank input gives null. A part without an enum accepts any trimmed text. Otherwise
            // codes and then display names are compared ignoring case, and the matching code is
            // returned.
            if (string.IsNullOrWhiteSpace(ham)) return null;
            var secenekler = AltAlanSecenekleri(sema, ad, alt);
            var kodlar = secenekler.Kodlar;
            var adlar = secenekler.Adlar;
            string metin = ham.Trim();
            if (kodlar == null) return metin;

            for (int i = 0; i < kodlar.Count; i++)
            {
                if (string.Equals(kodlar[i], metin, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(adlar[i], metin, StringComparison.OrdinalIgnoreCase))
                    return kodlar[i];
            }
            // With no match, the raw text is kept only when the value schema has a free-text
            // string branch. Otherwise null signals an invalid choice.
            var ap = BilesikAltProps(sema, ad)?[alt] as JObject;
            if (!SerbestDalVarMi(ParcaDegerOzelligi(ap, ParcaTuruBul(alt, ap)))) return null;
            return metin;
        }

        // Parça için, kurallar ve bağlamdaki diğer değerler göz önüne alınarak izin verilen kodlar.
        private static HashSet<string> IzinliKodlar(JObject sema, string ad, string alt, JObject ctx)
        {
            // Starts from every enum code of the part, or null when it has none, and narrows the
            // set by intersecting it with each properties.<part>.enum found in the selected
            // branches. Example: codes {a,b,c} and a branch enum [b,c,d] give {b,c}. Null means
            // unrestricted, and branches that disagree can leave an empty set.
            var secenekler = AltAlanSecenekleri(sema, ad, alt).Kodlar;
            HashSet<string> izin = secenekler == null ? null : new HashSet<string>(secenekler, StringComparer.Ordinal);
            var oge = SanalOge(sema, ad, ctx);

            Action<JToken> kis = dal =>
            {
                var en = dal?.SelectToken("properties." + alt + ".enum") as JArray;
                if (en == null) return;
                var kume = new HashSet<string>(en.Select(x => x?.ToString()), StringComparer.Ordinal);
                izin = izin == null ? kume : new HashSet<string>(izin.Where(kume.Contains), StringComparer.Ordinal);
            };

            Action<JToken> ogeKurali = null;
            ogeKurali = ik =>
            {
                var kural = ik as JObject;
                if (kural == null) return;
                if (kural["if"] != null)
                {
                    var dal = (UstKosulVar(kural["if"]) && DegerKosulu(oge, kural["if"]) ? kural["then"] : kural["else"]) as JObject;
                    kis(dal);
                    if (dal?["if"] != null) ogeKurali(dal);
                }
                var hepsi = kural["allOf"] as JArray;
                if (hepsi != null)
                {
                    foreach (var x in hepsi) ogeKurali(x);
                }
            };

            KuralGez(sema?["allOf"], kural =>
            {
                ogeKurali(kural.SelectToken("properties." + ad + ".items"));
                // Top-level branches chosen from ctx narrow the set only through
                // properties.<ad>.items.properties.<part>.enum.
                GecerliDallar(kural, ctx ?? new JObject(), dal => kis(dal.SelectToken("properties." + ad + ".items")));
            });
            ogeKurali(((sema?["properties"] as JObject)?[ad] as JObject)?["items"]);
            return izin;
        }

        private static bool ParcaGecerliMi(JObject sema, string ad, string alt, JObject ctx)
        {
            // An empty part is always valid, and so is a part with no restriction.
            string deger = AltAlanDegeri(ctx, ad, alt);
            if (deger.Length == 0) return true;
            var izin = IzinliKodlar(sema, ad, alt, ctx);
            if (izin == null) return true;
            var ap = BilesikAltProps(sema, ad)?[alt] as JObject;
            // An empty allowed set is treated the same as no restriction. Otherwise the value must
            // be allowed. With a free-text branch, text that is none of the enum codes is also
            // accepted, but a listed code the rules forbid is not.
            if (izin.Count == 0) return true;
            return izin.Contains(deger)
                || (SerbestDalVarMi(ParcaDegerOzelligi(ap, ParcaTuruBul(alt, ap)))
                    && AltAlanSecenekleri(sema, ad, alt).Kodlar?.Contains(deger) != true);
        }

        // Bileşik alanı parça parça kurar; kurallarla çelişen parçalar en fazla 3 turda yeniden seçilir.
        private static JToken BilesikUret(JObject sema, string ad, JObject prop, YerelVeri veri, JObject attrs,
            Func<string, string> altDeger, out List<string> eksikAltlar)
        {
            // Builds a fresh item. Each part first takes its first candidate, then up to three
            // passes replace parts the rules reject with another allowed candidate, or drop them.
            // Missing required parts are reported through eksikAltlar. Null is returned when parts
            // are missing and no real choice was made, and attrs itself is never changed.
            eksikAltlar = new List<string>();
            var altlar = BilesikAltAlanlar(sema, ad);
            var altProps = prop?.SelectToken("items.properties") as JObject;
            if (altlar == null || altProps == null) return null;

            var oge = new JObject();
            var baglam = attrs?.DeepClone() as JObject ?? new JObject();
            // Newtonsoft adds an object that has no parent to the array itself rather than a copy,
            // so later writes to oge show through baglam and rule checks see the item as it is
            // being built.
            baglam[ad] = new JArray(oge);
            var mevcut = (attrs?[ad] as JArray)?.First as JObject;

            // Candidates come in this order: the stored value, the matched local size (size part
            // only), the given value and the single enum code. Putting the stored value first
            // keeps a valid existing part.
            Func<string, List<string>> adaylar = alt =>
            {
                var liste = new List<string>();
                string eski = AltAlanDegeri(attrs, ad, alt);
                if (eski.Length > 0) liste.Add(eski);
                // Local size data is tried first. Fields other than size itself then try the value
                // of the top-level size attribute, matched to this part's codes.
                if (alt == "size")
                {
                    string beden = ParcaEslestir(sema, ad, alt, veri?.Beden);
                    if (beden == null && ad != "size")
                        beden = ParcaEslestir(sema, ad, alt, attrs?.SelectToken("size[0].value")?.ToString());
                    if (beden != null) liste.Add(beden);
                }
                string verilen = ParcaEslestir(sema, ad, alt, altDeger?.Invoke(alt));
                if (verilen != null) liste.Add(verilen);
                var ap = altProps[alt] as JObject;
                var tek = EnumListesi(ParcaDegerOzelligi(ap, ParcaTuruBul(alt, ap)));
                if (tek != null && tek.Count == 1) liste.Add(tek[0]?.ToString());
                return liste;
            };

            Action<string, string> yaz = (alt, kod) =>
            {
                var ap = altProps[alt] as JObject;
                var parcaTuru = ParcaTuruBul(alt, ap);
                // When the chosen code equals the stored value, the stored JSON is copied as it
                // is, so its extra members are kept.
                if (mevcut?[alt] != null && AltAlanDegeri(attrs, ad, alt) == kod)
                {
                    oge[alt] = mevcut[alt].DeepClone();
                    return;
                }
                ParcaDegeriYaz(oge, alt, ap, parcaTuru, kod);
            };

            foreach (var alt in altlar)
            {
                var liste = adaylar(alt);
                if (liste.Count > 0) yaz(alt, liste[0]);
            }

            for (int deneme = 0; deneme < 3; deneme++)
            {
                bool degisti = false;
                foreach (var alt in altlar)
                {
                    // Unset or valid parts are skipped. An invalid part is removed before
                    // IzinliKodlar runs, so its own value does not affect the rule evaluation.
                    if (oge[alt] == null || ParcaGecerliMi(sema, ad, alt, baglam)) continue;
                    string simdiki = AltAlanDegeri(baglam, ad, alt);
                    oge.Remove(alt);
                    var izin = IzinliKodlar(sema, ad, alt, baglam);
                    // Example: size "xl" is invalid with allowed {s,m}, and candidates ["xl","m"]
                    // write "m". When no candidate qualifies, the part stays removed and the pass
                    // still counts as a change.
                    string yeni = adaylar(alt).FirstOrDefault(k => k != simdiki && (izin == null || izin.Contains(k)));
                    if (yeni != null) yaz(alt, yeni);
                    degisti = true;
                }
                // The loop stops as soon as a pass changes nothing. Three passes put a limit on
                // cases where fixing one part breaks another.
                if (!degisti) break;
            }

            // size_class boşsa beden kodunun önekinden çıkarılır (ör. "alpha_..." → "alpha").
            if (oge["size_class"] == null && oge["size"] is JValue && altProps["size_class"] != null)
            {
                // The longest matching prefix wins. Example: size "alpha_xl" with size_class codes
                // ["alpha","numeric"] gives "alpha". This applies only when size is stored as a
                // bare scalar.
                string beden = oge["size"].ToString();
                string sinif = null;
                foreach (var en in EnumListesi(altProps["size_class"] as JObject) ?? new JArray())
                {
                    string s = en?.ToString();
                    if (!string.IsNullOrWhiteSpace(s) && beden.StartsWith(s + "_", StringComparison.Ordinal)
                        && (sinif == null || s.Length > sinif.Length))
                        sinif = s;
                }
                if (sinif != null)
                    ParcaDegeriYaz(oge, "size_class", altProps["size_class"] as JObject, ParcaTuru.Duz, sinif);
            }

            // Id parts get 1 only when the item already has a real part, so an empty item does not
            // gain ids.
            bool dolu = oge.Properties().Any(p => !_bilesikDisi.Contains(p.Name));
            foreach (var alan in altProps.Properties())
            {
                if (ParcaTuruBul(alan.Name, alan.Value as JObject) == ParcaTuru.Kimlik & dolu)
                    oge[alan.Name] = 1;
            }

            // Required parts are checked against baglam, so conditions see the item as it was
            // built.
            foreach (var alt in BilesikZorunluAltlar(sema, ad, baglam))
            {
                if (ParcaTuruBul(alt, altProps[alt] as JObject) != ParcaTuru.Kimlik && AltAlanDegeri(baglam, ad, alt).Length == 0)
                    eksikAltlar.Add(alt);
            }
            // When no rule marks any part required and the item is empty, every enum part is
            // reported missing so that the field is still asked about.
            if (eksikAltlar.Count == 0 && !dolu)
                eksikAltlar.AddRange(altlar.Where(a =>
                    EnumListesi(ParcaDegerOzelligi(altProps[a] as JObject, ParcaTuruBul(a, altProps[a] as JObject))) != null));

            // False when every filled part is an id or a single-option enum, that is when the item
            // carries no actual choice.
            bool gercekSecimVar = oge.Properties().Any(p =>
            {
                if (_bilesikDisi.Contains(p.Name)) return false;
                var ap = altProps[p.Name] as JObject;
                var parcaTuru = ParcaTuruBul(p.Name, ap);
                if (parcaTuru == ParcaTuru.Kimlik) return false;
                var en = EnumListesi(ParcaDegerOzelligi(ap, parcaTuru));
                return en == null || en.Count != 1;
            });
            // Returning null leaves attrs as it was, and callers then report the field as missing.
            if (eksikAltlar.Count > 0 && !gercekSecimVar) return null;

            // The fixed marketplace_id is added only when the item schema declares it.
            if (altProps["marketplace_id"] != null) oge["marketplace_id"] = "A33AVAJ2PDY3EV";
            return new JArray(oge);
        }

        private static string BilesikEksikMetni(JObject sema, string ad, List<string> eksikAltlar)
        {
            // Example: field "apparel_size" titled "Size", with missing part size_class titled
            // "Size Class", gives "apparel_size (Size: eksik parça Size Class)".
            string baslik = ((sema?["properties"] as JObject)?[ad] as JObject)?["title"]?.ToString();
            return ad + " (" + (string.IsNullOrWhiteSpace(baslik) ? ad : baslik) + ": eksik parça "
                + string.Join(", ", eksikAltlar.Select(a => AltAlanBasligi(sema, ad, a))) + ")";
        }

        private static List<AmazonAiDoldurucu.AlanIstek> BilesikIstekleri(JObject sema, string ad, JObject attrs)
        {
            // One request is made per part to ask. Parts that are already valid, and parts with a
            // single option that fills itself, are skipped.
            var sonuc = new List<AmazonAiDoldurucu.AlanIstek>();
            var altlar = BilesikAltAlanlar(sema, ad);
            var altProps = BilesikAltProps(sema, ad);
            if (altlar == null || altProps == null) return sonuc;

            string baslik = ((sema?["properties"] as JObject)?[ad] as JObject)?["title"]?.ToString();
            if (string.IsNullOrWhiteSpace(baslik)) baslik = ad;

            var sorulacak = BilesikZorunluAltlar(sema, ad, attrs).Where(a => altlar.Contains(a)).ToList();
            bool hepsiBos = altlar.All(a => AltAlanDegeri(attrs, ad, a).Length == 0);
            // When no part is required and all parts are empty, every enum part is asked instead,
            // matching BilesikUret's missing-part fallback.
            if (sorulacak.Count == 0 & hepsiBos)
                sorulacak = altlar.Where(a =>
                    EnumListesi(ParcaDegerOzelligi(altProps[a] as JObject, ParcaTuruBul(a, altProps[a] as JObject))) != null).ToList();

            foreach (var alt in altlar)
            {
                // Filled parts the rules reject are also asked, even when they are optional.
                if (!sorulacak.Contains(alt) && AltAlanDegeri(attrs, ad, alt).Length > 0 && !ParcaGecerliMi(sema, ad, alt, attrs))
                    sorulacak.Add(alt);
            }

            foreach (var alt in sorulacak)
            {
                // A part added earlier can already be valid, so it is checked again here.
                if (AltAlanDegeri(attrs, ad, alt).Length > 0 && ParcaGecerliMi(sema, ad, alt, attrs)) continue;
                var secenekler = AltAlanSecenekleri(sema, ad, alt).Kodlar;
                if (secenekler != null && secenekler.Count == 1) continue;

                var baglam = new JObject();
                if (attrs?[ad] != null) baglam[ad] = attrs[ad].DeepClone();
                // baglam holds only this field, so conditions that depend on other attributes do
                // not narrow the choices here. TamamlaAsync detects such conflicts afterwards.
                var izin = IzinliKodlar(sema, ad, alt, baglam);
                // An empty or null allowed set leaves the full choice list.
                if (secenekler != null && izin != null && izin.Count > 0)
                    secenekler = secenekler.Where(izin.Contains).ToList();

                string ipucu = "";
                var ap = altProps[alt] as JObject;
                // Measurement parts without choices get a hint asking for a bare number and naming
                // the default unit.
                if (ParcaTuruBul(alt, ap) == ParcaTuru.Olcu && (secenekler == null || secenekler.Count == 0))
                {
                    string birim = OlcuVarsayilanBirim(ap);
                    ipucu = " (yalnız sayı yazın" + (birim != null ? ", birim: " + birim : "") + ")";
                }

                sonuc.Add(new AmazonAiDoldurucu.AlanIstek
                {
                    Ad = ad + "|" + alt,
                    Baslik = baslik + " › " + AltAlanBasligi(sema, ad, alt) + ipucu,
                    Secenekler = secenekler
                });
            }
            return sonuc;
        }

        public static bool AltAlanElleUygula(JObject sema, JObject attrs, string ad, string alt, string deger)
        {
            // Edits one compound part by hand. A blank value removes the part and returns true
            // even when the field does not exist. A value that is neither a code nor allowed free
            // text returns false and changes nothing. Rules on other parts are not checked.
            if (attrs == null || string.IsNullOrWhiteSpace(ad) || string.IsNullOrWhiteSpace(alt)) return false;
            var itemProps = BilesikAltProps(sema, ad);
            var obj = (attrs[ad] as JArray)?.First as JObject;

            if (string.IsNullOrWhiteSpace(deger))   // boş değer parçayı siler
            {
                if (obj != null) obj.Remove(alt);
                return true;
            }
            // ParcaEslestir turns a display name into its code, so the stored value is always the
            // code.
            var eslesen = ParcaEslestir(sema, ad, alt, deger);
            if (eslesen == null) return false;       // şemadaki seçeneklerle eşleşmedi

            // The field is created with a one-item array when it is missing.
            if (obj == null)
            {
                obj = new JObject();
                attrs[ad] = new JArray(obj);
            }
            var prop = itemProps?[alt] as JObject;
            ParcaDegeriYaz(obj, alt, prop, ParcaTuruBul(alt, prop), eslesen);
            if (itemProps != null)
                foreach (var alan in itemProps.Properties().ToList())
                {
                    if (ParcaTuruBul(alan.Name, alan.Value as JObject) == ParcaTuru.Kimlik
                        && obj[alan.Name] == null)
                        obj[alan.Name] = 1;
                }
            if (itemProps?["marketplace_id"] != null && obj["marketplace_id"] == null)
                obj["marketplace_id"] = "A33AVAJ2PDY3EV";
            return true;
        }

        // Enum listesi bazen anyOf/oneOf içinde olabiliyor.
        private static JArray EnumListesi(JObject altProp)
        {
            // Lookup order is enum, items.enum, then the first alternative carrying an enum in
            // anyOf, oneOf, items.anyOf and items.oneOf. The first list found wins, so when
            // several alternatives have enums only the first is used.
            if (altProp == null) return null;

            JArray a = altProp["enum"] as JArray;
            if (a != null) return a;
            a = altProp.SelectToken("items.enum") as JArray;
            if (a != null) return a;

            foreach (string yol in new[] { "anyOf", "oneOf", "items.anyOf", "items.oneOf" })
            {
                var alternatifler = altProp.SelectToken(yol) as JArray;
                if (alternatifler == null) continue;
                foreach (var alt in alternatifler)
                {
                    var x = alt?["enum"] as JArray ?? alt?.SelectToken("items.enum") as JArray;
                    if (x != null) return x;
                }
            }
            return null;
        }

        private static async Task<JObject> SemaGetirAsync(AmazonApiClient api, string productType, CancellationToken ct)
        {
            // The lookup order is memory cache, then a disk copy younger than seven days, then the
            // product-type definition from the API. The API reply's schema.link.resource URL is
            // downloaded and saved as indented JSON to amazon_semalar/<type>.json, relative to the
            // working directory.
            string tip = (productType ?? "").Trim();
            if (tip.Length == 0) return null;
            // Cancellation while waiting for the semaphore throws OperationCanceledException.
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            // Only loaded schemas are stored, so after a failed load a later call tries again.
            try { JObject cached; if (_semalar.TryGetValue(tip, out cached)) return cached; }
            finally { _kilit.Release(); }

            JObject sema = null;
            string dosyaYolu = null;

            // Diskteki şema 7 günden yeniyse ağ isteği atılmadan okunur.
            try
            {
                dosyaYolu = Path.Combine("amazon_semalar", tip + ".json");
                bool taze = false;
                if (File.Exists(dosyaYolu))
                {
                    // The age comes from the file's last write time, so each new download starts a
                    // new seven-day period.
                    var yasGun = (DateTime.UtcNow - File.GetLastWriteTimeUtc(dosyaYolu)).TotalDays;
                    taze = yasGun < 7.0;
                }
                if (taze)
                    sema = JObject.Parse(File.ReadAllText(dosyaYolu));
            }
            catch { sema = null; }

            // A missing, stale, unreadable or corrupt disk copy leaves sema null and leads to the
            // network load.
            if (sema == null)
            {
                try
                {
                    string url = (await api.UrunTipiTanimAsync(tip, ct).ConfigureAwait(false))?.SelectToken("schema.link.resource")?.ToString();
                    if (!string.IsNullOrWhiteSpace(url))
                        sema = await AmazonApiClient.SemaIndirAsync(url, ct).ConfigureAwait(false);

                    // dosyaYolu is null only if building the path threw above. A failed disk write
                    // is ignored, and the schema is still returned and cached.
                    if (sema != null && dosyaYolu != null)
                    {
                        try
                        {
                            Directory.CreateDirectory("amazon_semalar");
                            File.WriteAllText(dosyaYolu, sema.ToString(Newtonsoft.Json.Formatting.Indented));
                        }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { sema = null; }
            }

            // Cancellation is rethrown, while every other failure yields null, which the following
            // lines do not cache.
            await _kilit.WaitAsync(ct).ConfigureAwait(false);
            try { if (sema != null) _semalar[tip] = sema; }
            finally { _kilit.Release(); }
            return sema;
        }

        // ------------------------------------------------------------------
        // Tek bir alanı üretir. Tam istenen şekli kurar ([{value, language_tag, marketplace_id}]).
        // ------------------------------------------------------------------
        private static JToken AlanUret(string ad, JObject prop, YerelVeri veri, string kullaniciDeger)
        {
            // Kullanıcının kendi değeri "{" ile başlıyorsa doğrudan JSON olarak ayrıştırılıp aynen kullanılır.
            if (!string.IsNullOrWhiteSpace(kullaniciDeger) &&
                kullaniciDeger.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                // The parsed object must have at least one member besides
                // marketplace_id/language_tag. Otherwise, and on any parse error, the text is
                // treated as a plain value below.
                try
                {
                    var manuelObj = JObject.Parse(kullaniciDeger);
                    bool gercekAlanVar = manuelObj.Properties()
                        .Any(p => !_bilesikDisi.Contains(p.Name));
                    if (gercekAlanVar)
                    {
                        if (prop?.SelectToken("items.properties.marketplace_id") != null
                            && manuelObj["marketplace_id"] == null)
                            manuelObj["marketplace_id"] = "A33AVAJ2PDY3EV";
                        return new JArray(manuelObj);
                    }
                }
                catch { /* JSON ayrıştırılamazsa normal akışa düş */ }
            }

            // A given value wins, and local product data is used only when it is blank.
            string deger = string.IsNullOrWhiteSpace(kullaniciDeger) ? YerelDeger(ad, veri) : kullaniciDeger.Trim();

            // Tarih alanları ISO-8601'e (YYYY-MM-DD) çevrilir.
            if (ad != null && ad.EndsWith("_date", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(deger))
                deger = TarihIso(deger);

            // Marka/üretici alanlarına yerel marka değeri yazılır.
            if (ad == "manufacturer" || ad == "brand")
            {
                // When veri is given this always replaces the value, with "Genel" when there is no
                // brand. AlanElleUygula passes null veri, so manual entries keep their text.
                string marka = YerelDeger("manufacturer", veri);
                if (!string.IsNullOrWhiteSpace(marka)) deger = marka;
            }

            var items = prop["items"] as JObject;
            var itemProps = items?["properties"] as JObject;
            // Fields whose schema is not an array of objects with properties cannot be built and
            // return null.
            if (itemProps == null) return null;

            var required = items["required"] as JArray;
            if (required == null) required = new JArray();

            string hedefAlt = DegerAltAlaniBul(itemProps);
            var obj = new JObject();
            // Every required sub-property must be producible. A single failure, such as a required
            // enum with no match and no fallback, makes the whole field null.
            foreach (var a in required)
            {
                string altAd = a?.ToString();
                if (string.IsNullOrWhiteSpace(altAd)) continue;
                // hedefMi lets the target sub-property take raw text even when it is not named
                // "value".
                var v = AltAlanUret(altAd, itemProps[altAd] as JObject, deger, altAd == hedefAlt);
                if (v == null) return null;
                obj[altAd] = v;
            }
            // Hedef alt alan (value/standardized_values) halen boşsa zorla yaz.
            if (hedefAlt != null && obj[hedefAlt] == null && !string.IsNullOrWhiteSpace(deger))
            {
                var v = AltAlanUret(hedefAlt, itemProps[hedefAlt] as JObject, deger, true);
                if (v != null) obj[hedefAlt] = v;
            }
            // value yazıldıysa şemadaki standardized_values da aynı değerden seçilir.
            if (obj["value"] != null && obj["standardized_values"] == null && itemProps["standardized_values"] != null)
            {
                // standardized_values is chosen from the written value's text, and if that fails
                // it is simply left out.
                var std = AltAlanUret("standardized_values", itemProps["standardized_values"] as JObject, obj["value"].ToString(), false);
                if (std != null) obj["standardized_values"] = std;
            }
            // value_with_tax şemada varsa aynı sayıyla doldurulur.
            decimal vwtDec;
            // Example: "149,90" gives value_with_tax 149.90. Text that does not parse as a whole
            // number leaves it unset.
            if (itemProps["value_with_tax"] != null && obj["value_with_tax"] == null
                && !string.IsNullOrWhiteSpace(deger)
                && decimal.TryParse(deger.Trim().Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture, out vwtDec))
            {
                obj["value_with_tax"] = vwtDec;
            }
            if (itemProps["marketplace_id"] != null && obj["marketplace_id"] == null)
                obj["marketplace_id"] = "A33AVAJ2PDY3EV";
            // An item holding only helper members is not written.
            if (!obj.Properties().Any(p => p.Name != "marketplace_id" && p.Name != "language_tag"))
                return null;
            return new JArray(obj);
        }

        // Alan adından yerel veriye güvenli eşleme. Eşleşme yoksa null döner.
        private static string YerelDeger(string alanAdi, YerelVeri veri)
        {
            // Only these field names map to local data. Every other name, and null veri, gives
            // null. country_of_origin is the fixed "TR" whenever veri is given.
            if (veri == null) return null;
            switch (alanAdi)
            {
                case "color":
                    return BosDegilse(veri.Renk);

                case "size":
                    return BosDegilse(veri.Beden);

                case "manufacturer": return BosDegilse(veri.Marka) ?? "Genel";
                case "model_number":
                case "part_number":
                case "model_name": return BosDegilse(veri.UrunKodu);

                case "list_price": return BosDegilse(veri.Fiyat);

                case "country_of_origin": return "TR";

                default: return null;
            }
        }

        // Tek bir alt alanın tam şeklini kurar.
        private static JToken AltAlanUret(string altAd, JObject altProp, string hamDeger, bool hedefMi = false)
        {
            // Helper members take fixed values whatever the input.
            if (altAd == "marketplace_id") return "A33AVAJ2PDY3EV";
            if (altAd == "language_tag") return "tr_TR";

            bool dizi = string.Equals(altProp?["type"]?.ToString(), "array", StringComparison.OrdinalIgnoreCase);
            var itemProps = (altProp?.SelectToken("items.properties")) as JObject;

            // Kendi içinde nesneli dizi (engine_oil_specific_properties gibi) içi de aynı usul doldurulur.
            if (dizi && itemProps != null)
            {
                // A nested array of objects is filled recursively with the same required/target
                // rules as AlanUret, and any required member that fails makes the whole
                // sub-property null.
                var r = altProp.SelectToken("items.required") as JArray;
                if (r == null) r = new JArray();
                string hedefAlt = DegerAltAlaniBul(itemProps);
                var obj = new JObject();
                foreach (var a in r)
                {
                    string icAd = a?.ToString();
                    if (string.IsNullOrWhiteSpace(icAd)) continue;
                    var v = AltAlanUret(icAd, itemProps[icAd] as JObject, hamDeger, icAd == hedefAlt);
                    if (v == null) return null;
                    obj[icAd] = v;
                }
                if (hedefAlt != null && obj[hedefAlt] == null && !string.IsNullOrWhiteSpace(hamDeger))
                {
                    var v = AltAlanUret(hedefAlt, itemProps[hedefAlt] as JObject, hamDeger, true);
                    if (v != null) obj[hedefAlt] = v;
                }
                if (itemProps["marketplace_id"] != null && obj["marketplace_id"] == null)
                    obj["marketplace_id"] = "A33AVAJ2PDY3EV";
                // Unlike AlanUret, a nested item holding only marketplace_id still counts as
                // built.
                if (obj.Count == 0) return null;
                return new JArray(obj);
            }

            // Birimli ölçü nesnesi ({unit, value}) ham metinden üretilir.
            if (string.Equals(altProp?["type"]?.ToString(), "object", StringComparison.OrdinalIgnoreCase))
            {
                var olcuProps = altProp["properties"] as JObject;
                if (olcuProps != null && olcuProps["unit"] != null && olcuProps["value"] != null)
                    return OlcuUret(altAd, olcuProps, hamDeger);
            }

            // A lone option is forced whatever the input. Otherwise the order is an exact code or
            // name match, then the longest overlapping code or name, then a generic option, then
            // free text, then the schema default, and last raw text for value or target fields
            // without an enum.
            var anaEnums = EnumListesi(altProp);
            var anaEnumAdlar = EnumAdlariListesi(altProp);
            JToken secilen = null;
            if (anaEnums != null && anaEnums.Count == 1) secilen = anaEnums[0];
            else if (anaEnums != null && !string.IsNullOrWhiteSpace(hamDeger))
            {
                string ici = hamDeger.Trim();
                for (int i = 0; i < anaEnums.Count; i++)
                {
                    string kod = (anaEnums[i])?.ToString();
                    string gorunen = anaEnumAdlar != null && i < anaEnumAdlar.Count ? (anaEnumAdlar[i])?.ToString() : null;
                    if (string.Equals(kod, ici, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(gorunen, ici, StringComparison.OrdinalIgnoreCase))
                    { secilen = anaEnums[i]; break; }
                }
                // Tam eşleşme yoksa: ifadede geçen (ya da ifadeyi içeren) en uzun kod/ad seçilir.
                if (secilen == null)
                {
                    JToken enEslesenKod = null;
                    int enUzun = 0;
                    // Example: raw "cotton blend" with codes ["cot","cotton","polyester"] picks
                    // "cotton", the longest code the text contains. Codes and names shorter than
                    // three characters never count.
                    for (int i = 0; i < anaEnums.Count; i++)
                    {
                        string[] adaylar = new string[]
                        {
                            (anaEnums[i])?.ToString(),
                            anaEnumAdlar != null && i < anaEnumAdlar.Count ? (anaEnumAdlar[i])?.ToString() : null
                        };
                        foreach (string aday in adaylar)
                        {
                            if (string.IsNullOrWhiteSpace(aday) || aday.Length < 3) continue;
                            if (ici.IndexOf(aday, StringComparison.OrdinalIgnoreCase) >= 0
                             || aday.IndexOf(ici, StringComparison.OrdinalIgnoreCase) >= 0)
                                if (aday.Length > enUzun) { enEslesenKod = anaEnums[i]; enUzun = aday.Length; }
                        }
                    }
                    if (enEslesenKod != null) secilen = enEslesenKod;
                }
            }
            // Hâlâ seçim yoksa "geçerli değil / belirtilmemiş / yok / genel…" gibi genel bir seçenek aranır.
            if (secilen == null && anaEnums != null && anaEnums.Count > 1)
                secilen = GenelSecenekBul(anaEnums, anaEnumAdlar);
            // Raw text is accepted for an enum field only through a free-text string branch.
            if (secilen == null && anaEnums != null && !string.IsNullOrWhiteSpace(hamDeger) && SerbestDalVarMi(altProp))
                secilen = hamDeger.Trim();
            if (secilen == null && altProp?["default"] != null)
                secilen = altProp["default"];
            // Without any enum, raw text goes only into the value or target sub-property. Other
            // non-enum sub-properties without a default return null, which fails AlanUret's
            // required loop.
            if (secilen == null && anaEnums == null && (altAd == "value" || hedefMi) && !string.IsNullOrWhiteSpace(hamDeger))
                secilen = hamDeger.Trim();
            if (secilen == null) return null;

            JToken deger = secilen;

            // Sayı olarak yazılması gereken değer string gelmişse temizle.
            if (deger.Type == JTokenType.String)
            {
                // Numbers in string form are converted only when the schema type is number or
                // integer.
                string tur = altProp?["type"]?.ToString();
                if (string.Equals(tur, "number", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(tur, "integer", StringComparison.OrdinalIgnoreCase))
                {
                    // The first number in the text is used: "about 2,5 kg" gives 2.5, and text
                    // with no digits returns null.
                    var m = Regex.Match(deger.ToString(), @"\d+(?:[.,]\d+)?");
                    decimal sayi;
                    if (!m.Success || !decimal.TryParse(m.Value.Replace(',', '.'),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture, out sayi))
                        return null;
                    deger = new JValue(sayi);
                }
            }

            // Array-typed sub-properties wrap the scalar in a one-element array.
            if (!dizi) return deger;
            return new JArray(deger);
        }

        // "29 x 41 x 9 cm" gibi metinden ölçü üretir: sayılar büyükten küçüğe sıralanır,
        // length → 1., width → 2., height → 3. sayı; birim sondaki kelimeden çıkarılır (varsayılan cm).
        private static JToken OlcuUret(string altAd, JObject olcuProps, string hamDeger)
        {
            // Returns null for blank text or text without digits.
            if (string.IsNullOrWhiteSpace(hamDeger)) return null;
            var eslesmeler = Regex.Matches(hamDeger, @"\d+(?:[.,]\d+)?");
            if (eslesmeler.Count == 0) return null;

            var sayilar = new List<decimal>();
            foreach (Match m in eslesmeler)
            {
                decimal d;
                if (decimal.TryParse(m.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                    sayilar.Add(d);
            }
            if (sayilar.Count == 0) return null;
            // Example: "29 x 41 x 9 cm" sorts to [41, 29, 9], so length gets 41, width 29, height
            // 9, and any other part name gets the largest.
            sayilar.Sort((a, b) => b.CompareTo(a));

            int sira;
            switch (altAd)
            {
                case "length": sira = 0; break;
                case "width": sira = 1; break;
                case "height": sira = 2; break;
                default: sira = 0; break;
            }
            // A single number serves every part. With two numbers, height asks for a third and
            // gets null.
            if (sayilar.Count == 1) sira = 0;
            if (sira >= sayilar.Count) return null;
            decimal deger = sayilar[sira];

            string birimMetni = null;
            // The unit word is the trailing run of letters, so "29x41x9cm" gives "cm". Any other
            // word, or none, gives centimeters.
            var bm = Regex.Match(hamDeger, @"[a-zA-ZçğıöşüÇĞİÖŞÜ]+\s*$");
            if (bm.Success) birimMetni = bm.Value.Trim().ToLowerInvariant();

            string birim;
            switch (birimMetni)
            {
                case "mm":
                case "milimetre":
                    birim = "millimeters"; break;
                case "in":
                case "inc":
                case "inç":
                case "inch":
                    birim = "inches"; break;
                case "ft":
                case "fit":
                case "feet":
                    birim = "feet"; break;
                default:
                    birim = "centimeters"; break;
            }

            // When the schema lists units and the chosen one is not among them, the result is
            // null, which fails the field.
            var izinli = EnumListesi(olcuProps["unit"] as JObject);
            if (izinli != null && !izinli.Any(x => string.Equals(x?.ToString(), birim, StringComparison.OrdinalIgnoreCase)))
                return null;

            return new JObject { ["unit"] = birim, ["value"] = deger };
        }

        // Enum ad listesi bazen anyOf/oneOf içinde olabiliyor.
        private static JArray EnumAdlariListesi(JObject altProp)
        {
            // Follows EnumListesi's lookup order, but for enumNames.
            if (altProp == null) return null;

            JArray a = altProp["enumNames"] as JArray;
            if (a != null) return a;
            a = altProp.SelectToken("items.enumNames") as JArray;
            if (a != null) return a;

            foreach (string yol in new[] { "anyOf", "oneOf", "items.anyOf", "items.oneOf" })
            {
                var alternatifler = altProp.SelectToken(yol) as JArray;
                if (alternatifler == null) continue;
                foreach (var alt in alternatifler)
                {
                    var x = alt?["enumNames"] as JArray ?? alt?.SelectToken("items.enumNames") as JArray;
                    if (x != null) return x;
                }
            }
            return null;
        }

        // anyOf/oneOf içinde enum'suz serbest metin (string) dalı var mı?
        private static bool SerbestDalVarMi(JObject altProp)
        {
            // True when any alternative in anyOf or oneOf, at either level, is of type string and
            // carries no enum.
            if (altProp == null) return false;
            foreach (string yol in new[] { "anyOf", "oneOf", "items.anyOf", "items.oneOf" })
            {
                var alternatifler = altProp.SelectToken(yol) as JArray;
                if (alternatifler == null) continue;
                foreach (var alt in alternatifler)
                {
                    if (alt?["enum"] != null) continue;
                    if (alt?.SelectToken("items.enum") != null) continue;
                    if (string.Equals(alt?["type"]?.ToString(), "string", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        public static bool AlanElleUygula(JObject sema, JObject attrs, string ad, string deger)
        {
            // Edits one plain field by hand. A blank value removes the field and returns true.
            // Otherwise the existing value is removed first and rebuilt from the text.
            if (attrs == null || string.IsNullOrWhiteSpace(ad)) return false;
            var prop = (sema?["properties"] as JObject)?[ad] as JObject;

            if (string.IsNullOrWhiteSpace(deger))
            {
                if (attrs[ad] != null) attrs.Remove(ad);
                return true;
            }
            if (attrs[ad] != null) attrs.Remove(ad);

            // Null local data means no local fallback and no brand override. A field unknown to
            // the schema gets a plain value object, and when building fails the method returns
            // false and the field stays removed.
            JToken uretilen = prop == null ? null : AlanUret(ad, prop, null, deger);
            if (uretilen == null && prop == null)
                uretilen = new JArray(new JObject
                {
                    ["value"] = deger.Trim(),
                    ["language_tag"] = "tr_TR",
                    ["marketplace_id"] = "A33AVAJ2PDY3EV"
                });
            if (uretilen == null) return false;
            attrs[ad] = uretilen;
            return true;
        }

        // Alan değerinin kısa, okunur özeti.
        public static string AlanOzeti(JToken attr)
        {
            try
            {
                // The order is value, then value_with_tax, then dimensions as "L x W x H unit"
                // with '?' for any missing one. After that comes the first scalar member or nested
                // value, and last the compact JSON, cut to 80 characters plus an ellipsis.
                var obj = (attr as JArray)?.First as JObject ?? attr as JObject;
                if (obj == null) return attr?.ToString() ?? "";

                if (obj["value"] != null) return obj["value"].ToString();
                if (obj["value_with_tax"] != null) return obj["value_with_tax"].ToString();

                var uzunluk = obj["length"] as JObject;
                var genislik = obj["width"] as JObject;
                var yukseklik = obj["height"] as JObject;
                if (uzunluk != null || genislik != null || yukseklik != null)
                {
                    // Example: length {value 29, unit centimeters}, width {value 41}, no height
                    // gives "29 x 41 x ? centimeters". The unit comes from the first dimension
                    // present.
                    string birim = (uzunluk ?? genislik ?? yukseklik)?["unit"]?.ToString() ?? "";
                    return (uzunluk?["value"]?.ToString() ?? "?") + " x "
                        + (genislik?["value"]?.ToString() ?? "?") + " x "
                        + (yukseklik?["value"]?.ToString() ?? "?") + " " + birim;
                }

                // Helper members are skipped, so the first real scalar or first nested "value" in
                // member order is shown.
                foreach (var p in obj.Properties())
                {
                    if (p.Name == "marketplace_id" || p.Name == "language_tag") continue;
                    if (p.Value is JValue) return p.Value.ToString();
                    var ic = ((p.Value as JArray)?.First as JObject)?["value"];
                    if (ic is JValue) return ic.ToString();
                }

                string json = obj.ToString(Newtonsoft.Json.Formatting.None);
                return json.Length > 80 ? json.Substring(0, 80) + "…" : json;
            }
            catch
            {
                return "";
            }
        }

        public static (List<string> Kodlar, List<string> Adlar) AlanSecenekleri(JObject sema, string ad)
        {
            // Returns codes and display names for a plain field. Names come from the value
            // property's enumNames, otherwise from the target property.
            var prop = (sema?["properties"] as JObject)?[ad] as JObject;
            var secenekler = SecenekleriBul(prop);
            if (secenekler == null || secenekler.Count == 0) return (null, null);

            var altProps = prop?.SelectToken("items.properties") as JObject;
            string hedef = altProps == null ? null : DegerAltAlaniBul(altProps);
            JArray adlar = null;
            if (altProps != null)
            {
                adlar = EnumAdlariListesi(altProps["value"] as JObject);
                if (adlar == null && hedef != null) adlar = EnumAdlariListesi(HedefDegerOzelligi(altProps, hedef));
            }

            var kodlar = new List<string>();
            var gorunenler = new List<string>();
            for (int i = 0; i < secenekler.Count; i++)
            {
                // A blank code is skipped with its name. Repeated codes are kept here, unlike
                // AltAlanSecenekleri.
                string kod = secenekler[i]?.ToString();
                if (string.IsNullOrWhiteSpace(kod)) continue;
                kodlar.Add(kod);
                gorunenler.Add((adlar != null && i < adlar.Count ? adlar[i]?.ToString() : null) ?? "");
            }
            return (kodlar, gorunenler);
        }

        // Öncelik sırasıyla genel anlamlı bir seçenek arar (geçerli değil → belirtilmemiş → yok → genel → diğer → bilinmiyor).
        private static JToken GenelSecenekBul(JArray secenekler, JArray secenekAdlari)
        {
            // Groups are tried in order, and within a group the options in schema order. A
            // lowercase code or display name must equal a candidate exactly. Example: options
            // ["other","generic"] give "generic", because the generic group comes before the other
            // group.
            var gruplar = new[]
            {
                new[] { "not_applicable", "does_not_apply", "no_warning_applicable", "geçerli değil", "gecerli degil", "uygulanamaz" },
                new[] { "unspecified", "not_specified", "belirtilmemiş", "belirtilmemis" },
                new[] { "none", "not_available", "yok", "hiçbiri", "hicbiri" },
                new[] { "generic", "standard", "basic", "regular", "genel", "standart", "temel", "normal" },
                new[] { "other", "others", "diğer", "diger" },
                new[] { "unknown", "bilinmiyor" }
            };
            foreach (var grup in gruplar)
            {
                for (int i = 0; i < secenekler.Count; i++)
                {
                    string kod = (secenekler[i]?.ToString() ?? "").Trim().ToLowerInvariant();
                    string gorunen = secenekAdlari != null && i < secenekAdlari.Count
                        ? (secenekAdlari[i]?.ToString() ?? "").Trim().ToLowerInvariant()
                        : "";
                    foreach (var aday in grup)
                    {
                        if (kod == aday || gorunen == aday) return secenekler[i];
                    }
                }
            }
            return null;
        }

        private static string TarihIso(string s)
        {
            // Year-month-day input has its one-digit month and day padded. Day.month.year or
            // day/month/year input is reordered with the day first. Otherwise a lone four-digit
            // year starting with 19 or 20 becomes that year plus "-01-01", and any other text is
            // returned trimmed and unchanged.
            s = (s ?? "").Trim();
            var m = Regex.Match(s, @"^(\d{4})-(\d{1,2})-(\d{1,2})");
            if (m.Success)
                return m.Groups[1].Value + "-" + m.Groups[2].Value.PadLeft(2, '0') + "-" + m.Groups[3].Value.PadLeft(2, '0');
            m = Regex.Match(s, @"^(\d{1,2})[./](\d{1,2})[./](\d{4})");
            if (m.Success)
                return m.Groups[3].Value + "-" + m.Groups[2].Value.PadLeft(2, '0') + "-" + m.Groups[1].Value.PadLeft(2, '0');
            m = Regex.Match(s, @"\b(19|20)\d{2}\b");
            if (m.Success)
                return m.Value + "-01-01";
            return s;
        }

        private static string BosDegilse(string s)
        {
            // Returns trimmed text, or null for null, empty or whitespace.
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            return null;
        }
    }
}
