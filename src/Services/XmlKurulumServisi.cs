/*
 * Talks to a token-authenticated JSON endpoint that handles XML setup requests and writes prepared
 * setups into the local SQLite database. Customers open, close and track requests; administrators
 * list requests and then fill or cancel them. Every remote call goes through CagirAsync, which
 * posts a JSON body carrying an action name and parses the reply; BasariliMi and Basarili judge
 * success from a boolean success field. YerelKurulumuOku reads a source's field mapping and VAT
 * corrections into the same alanlar/kdv_duzeltmeleri shape that Uygula writes back.
 * KurulumlariAlVeUygulaAsync fetches ready setups, applies each one through Uygula, reports each
 * outcome to the server, and lets only one run proceed at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    internal static class XmlKurulumServisi
    {
        private const string Uc =
            "https://api.example/opencart_pazaryeri_entegrasyonu/xml_kurulum.php";
        /// <summary>
        /// YerelKurulumuOku and Uygula both open this same local database file. WAL journaling and
        /// a 15-second busy timeout make a locked database wait before failing.
        /// </summary>
        private const string Baglanti =
            "Data Source=opencartdb.sqlite;Version=3;Journal Mode=WAL;BusyTimeout=15000";

        private static async Task<JObject> CagirAsync(JObject govde)
        {
            // Transport errors and replies that are not a JSON object surface as exceptions. Each
            // caller decides whether to catch them or let them propagate.
            var yanit = await OturumServisi.TokenluPostAsync(Uc, govde.ToString(Formatting.None)).ConfigureAwait(false);
            return JObject.Parse(yanit);
        }

        /// <summary>
        /// Success requires success to be a real JSON boolean set to true. A string "true", a
        /// number or a missing field counts as failure.
        /// </summary>
        private static bool BasariliMi(JObject kok) =>
            kok != null && kok["success"]?.Type == JTokenType.Boolean && kok["success"].Value<bool>();

        private static JObject Basarili(JObject kok)
        {
            if (BasariliMi(kok)) return kok;
            // The exception carries the server's message when there is one, otherwise a fixed
            // Turkish text.
            throw new InvalidOperationException(kok?["message"]?.ToString() ?? "Sunucu işlemi tamamlanamadı.");
        }

        /// <summary>
        /// A missing token or a JSON null becomes an empty string, so values read through this are
        /// never null.
        /// </summary>
        private static string Metin(JToken t) =>
            t != null && t.Type != JTokenType.Null ? t.ToString() : "";

        // =====================================================================
        // Müşteri: talep
        // =====================================================================

        public static async Task<string> TalepOlusturAsync(string kaynakAdi, string kaynakLinki,
            string fiyatAlani, string kdvDahil, string telefon, string musteriNotu)
        {
            // Returns null on success and an error text otherwise, so callers can show the outcome
            // without catching exceptions. Null arguments are sent as empty strings.
            try
            {
                var kok = await CagirAsync(new JObject
                {
                    ["action"] = "talep_olustur",
                    ["kaynak_adi"] = kaynakAdi ?? "",
                    ["kaynak_linki"] = kaynakLinki ?? "",
                    ["fiyat_alani"] = fiyatAlani ?? "",
                    ["kdv_dahil"] = kdvDahil ?? "",
                    ["telefon"] = telefon ?? "",
                    ["musteri_notu"] = musteriNotu ?? "",
                }).ConfigureAwait(false);
                if (BasariliMi(kok)) return null;
                var msg = Metin(kok["message"]);
                return msg.Length > 0 ? msg : "Sunucu talebi kabul etmedi.";
            }
            catch (JsonException)
            {
                // Reached when the reply is not valid JSON, since JObject.Parse throws a
                // JsonException subtype.
                return "Sunucudan okunabilir bir cevap gelmedi.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static async Task TalepKapatAsync(string kaynakAdi, string kaynakLinki)
        {
            // Closing is best effort. The reply is not checked, and any exception is dropped, so
            // the caller never learns the outcome.
            try
            {
                await CagirAsync(new JObject
                {
                    ["action"] = "talep_kapat",
                    ["kaynak_adi"] = kaynakAdi ?? "",
                    ["kaynak_linki"] = kaynakLinki ?? "",
                }).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // =====================================================================
        // Yönetici: rol ve talep listesi
        // =====================================================================

        public static async Task<bool> YoneticiMiAsync()
        {
            try
            {
                var kok = await CagirAsync(new JObject { ["action"] = "rol" }).ConfigureAwait(false);
                // The role is granted only by a successful reply whose yonetici is boolean true.
                // Any error or other reply shape gives false.
                return BasariliMi(kok) && kok["yonetici"]?.Type == JTokenType.Boolean
                    && kok["yonetici"].Value<bool>();
            }
            catch
            {
                return false;
            }
        }

        public static async Task<List<XmlKurulumTalebi>> TalepleriListeleAsync(string durum)
        {
            // Unlike the customer-side calls, a rejected reply throws here through Basarili.
            var kok = Basarili(await CagirAsync(new JObject
            {
                ["action"] = "talepleri_listele",
                ["durum"] = durum,
            }).ConfigureAwait(false));

            var liste = new List<XmlKurulumTalebi>();
            // A missing or non-array talepler gives an empty list, and entries that are not
            // objects are skipped.
            foreach (JObject t in (kok["talepler"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // An id that does not parse leaves 0 instead of failing the whole list.
                long.TryParse(Metin(t["id"]), out var id);
                liste.Add(new XmlKurulumTalebi
                {
                    Id = id,
                    Email = Metin(t["email"]),
                    KaynakAdi = Metin(t["kaynak_adi"]),
                    KaynakLinki = Metin(t["kaynak_linki"]),
                    FiyatAlani = Metin(t["fiyat_alani"]),
                    KdvDahil = Metin(t["kdv_dahil"]),
                    Telefon = Metin(t["telefon"]),
                    MusteriNotu = Metin(t["musteri_notu"]),
                    Durum = Metin(t["durum"]),
                    YeniLink = Metin(t["yeni_link"]),
                    Not = Metin(t["not_metni"]),
                    Olusturma = Metin(t["olusturma"]),
                    Guncelleme = Metin(t["guncelleme"]),
                });
            }
            return liste;
        }

        // =====================================================================
        // Müşteri: kendi taleplerinde süreci görme
        // =====================================================================

        public static async Task<List<XmlKurulumTalebi>> TaleplerimAsync()
        {
            // Fills only the fields the customer view uses. LinkDegisti is true only when the
            // server sends a JSON boolean true.
            var kok = Basarili(await CagirAsync(new JObject { ["action"] = "taleplerim" }).ConfigureAwait(false));
            var liste = new List<XmlKurulumTalebi>();
            foreach (JObject t in (kok["talepler"] as JArray ?? new JArray()).OfType<JObject>())
            {
                long.TryParse(Metin(t["id"]), out var id);
                liste.Add(new XmlKurulumTalebi
                {
                    Id = id,
                    KaynakAdi = Metin(t["kaynak_adi"]),
                    KaynakLinki = Metin(t["kaynak_linki"]),
                    Durum = Metin(t["durum"]),
                    Not = Metin(t["not_metni"]),
                    LinkDegisti = t["link_degisti"]?.Type == JTokenType.Boolean
                        && t["link_degisti"].Value<bool>(),
                    Olusturma = Metin(t["olusturma"]),
                    Guncelleme = Metin(t["guncelleme"]),
                });
            }
            return liste;
        }

        // =====================================================================
        // Yönetici: hazırla / onayla+gönder
        // =====================================================================

        public static async Task KurulumGonderAsync(long id, JObject kurulum, string yeniLink, string not)
        {
            // The prepared setup is sent as a nested JSON object, and a rejected reply throws.
            Basarili(await CagirAsync(new JObject
            {
                ["action"] = "kurulum_gonder",
                ["id"] = id,
                ["kurulum"] = kurulum,
                ["yeni_link"] = yeniLink ?? "",
                ["not"] = not ?? "",
            }).ConfigureAwait(false));
        }

        public static async Task TalepIptalAsync(long id, string not)
        {
            // A rejected reply throws, as with the other administrator calls.
            Basarili(await CagirAsync(new JObject
            {
                ["action"] = "talep_iptal",
                ["id"] = id,
                ["not"] = not ?? "",
            }).ConfigureAwait(false));
        }

        /// <summary>Durum kodunun ekranda gösterilen Türkçe karşılığı.</summary>
        public static string DurumAdi(string durum)
        {
            // Any code not listed is shown unchanged, and null becomes an empty string.
            switch (durum)
            {
                case "bekliyor": return "Bekliyor";
                case "hazir": return "Gönderildi, müşteri alacak";
                case "yuklendi": return "Müşteriye yüklendi";
                case "atlandi": return "Atlandı (müşterinin kendi eşleştirmesi vardı)";
                case "musteri_kurdu": return "Müşteri kendisi kurdu";
                case "iptal": return "İptal";
            }
            return durum ?? "";
        }

        /// <summary>Durum kodunun müşteriye gösterilen karşılığı.</summary>
        public static string MusteriDurumAdi(string durum)
        {
            // Uses the same codes as DurumAdi with customer wording, and the same fallback for
            // unknown or null codes.
            switch (durum)
            {
                case "bekliyor": return "Hazırlanıyor";
                case "hazir": return "Hazır, yükleniyor";
                case "yuklendi": return "Kuruldu";
                case "atlandi": return "Yüklenmedi";
                case "musteri_kurdu": return "Kendiniz kurdunuz";
                case "iptal": return "İptal edildi";
            }
            return durum ?? "";
        }

        // =====================================================================
        // Müşteri tarafı uygulama: hazır kurulumu ÇEKME.
        // =====================================================================

        public static JObject YerelKurulumuOku(string kaynakAdi)
        {
            // Returns null when the source has no mapping row. Otherwise every column except
            // kaynak_adi becomes a string-or-null property of alanlar, so the keys follow the
            // table's current columns.
            using (var con = new SQLiteConnection(Baglanti))
            {
                con.Open();
                var alanlar = new JObject();
                using (var cmd = new SQLiteCommand(
                    "SELECT * FROM xml_alan_eslestirme WHERE kaynak_adi = @ad LIMIT 1", con))
                {
                    cmd.Parameters.AddWithValue("@ad", kaynakAdi);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            var ad = r.GetName(i);
                            if (string.Equals(ad, "kaynak_adi", StringComparison.OrdinalIgnoreCase)) continue;
                            alanlar[ad] = r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();
                        }
                    }
                }
                // Correction pairs keep their id order and are named ham and duzeltilmis, the
                // names Uygula reads back.
                var duzeltmeler = new JArray();
                using (var cmd = new SQLiteCommand(
                    "SELECT kdv_xml_duzeltilmemis, kdv_xml_duzeltilmis FROM import_duzeltmeler "
                    + "WHERE kaynak_adi = @ad ORDER BY id", con))
                {
                    cmd.Parameters.AddWithValue("@ad", kaynakAdi);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            duzeltmeler.Add(new JObject
                            {
                                ["ham"] = r.IsDBNull(0) ? null : r.GetValue(0)?.ToString(),
                                ["duzeltilmis"] = r.IsDBNull(1) ? null : r.GetValue(1)?.ToString(),
                            });
                        }
                    }
                }
                // This is the shape Uygula expects under a setup's kurulum field.
                return new JObject
                {
                    ["alanlar"] = alanlar,
                    ["kdv_duzeltmeleri"] = duzeltmeler,
                };
            }
        }

        /// <summary>
        /// Static, so the single slot is shared by every caller in the process.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim uygulamaKilidi =
            new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Hazır yönetici kurulumlarını çeker ve yerel veritabanına yazar.
        /// Kilit, aynı anda iki alımın sürmesini önler.
        /// </summary>
        public static async Task<List<XmlKurulumSonucu>> KurulumlariAlVeUygulaAsync()
        {
            var yuklenen = new List<XmlKurulumSonucu>();
            // A zero timeout makes a run that finds the slot taken return an empty list at once
            // instead of queuing behind the running one.
            if (!await uygulamaKilidi.WaitAsync(0).ConfigureAwait(false)) return yuklenen;
            try
            {
                JObject kok;
                try
                {
                    kok = await CagirAsync(new JObject { ["action"] = "kurulumlarimi_al" }).ConfigureAwait(false);
                }
                catch
                {
                    // A failed fetch is treated as having nothing to apply.
                    return yuklenen;
                }
                if (!BasariliMi(kok)) return yuklenen;
                var kurulumlar = kok["kurulumlar"] as JArray ?? new JArray();

                foreach (JObject k in kurulumlar.OfType<JObject>())
                {
                    // Entries without a positive numeric id are skipped, because the result report
                    // sent to the server needs that id.
                    if (!long.TryParse(Metin(k["id"]), out var id) || id <= 0) continue;

                    XmlKurulumSonucu sonuc;
                    try
                    {
                        // Uygula does blocking SQLite work, so it runs on the thread pool.
                        sonuc = await Task.Run(() => Uygula(k)).ConfigureAwait(false);
                    }
                    catch
                    {
                        continue; // bir kurulum hatalı olursa öteki kurulumlar yine de işlensin
                    }

                    try
                    {
                        // The server is told yuklendi when Uygula wrote the setup and atlandi when
                        // it returned null; an entry whose Uygula threw is not reported. A failed
                        // report is ignored and does not undo the local write.
                        await CagirAsync(new JObject
                        {
                            ["action"] = "kurulum_sonucu",
                            ["id"] = id,
                            ["sonuc"] = sonuc != null ? "yuklendi" : "atlandi",
                        }).ConfigureAwait(false);
                    }
                    catch { }

                    // Only applied setups reach the returned list, which SonucMetni can turn into
                    // the user message.
                    if (sonuc != null) yuklenen.Add(sonuc);
                }
                return yuklenen;
            }
            finally
            {
                // Releasing in finally frees the slot on every exit path, so later runs are not
                // shut out.
                uygulamaKilidi.Release();
            }
        }

        public static string SonucMetni(List<XmlKurulumSonucu> sonuclar)
        {
            // Returns null when there are no results, so callers can skip showing a message.
            if (sonuclar == null || sonuclar.Count == 0) return null;
            var m = new System.Text.StringBuilder();
            // The heading is singular for one setup and plural otherwise. Each source then gets a
            // bullet line, plus optional lines for a link change and a note.
            m.AppendLine(sonuclar.Count == 1
                ? "XML kurulumunuz hazırlandı ve PazarApi'nize yüklendi:"
                : "XML kurulumlarınız hazırlandı ve PazarApi'nize yüklendi:");
            m.AppendLine();
            foreach (var s in sonuclar)
            {
                m.AppendLine("• " + s.KaynakAdi);
                if (s.LinkDegisti) m.AppendLine("   XML linkiniz uyumlu linkle değiştirildi.");
                if (!string.IsNullOrWhiteSpace(s.Not)) m.AppendLine("   Not: " + s.Not.Trim());
            }
            m.AppendLine();
            m.Append("Ürünlerinizin gelmesi için XML ekranındaki \"Aktif / Pasif / Zamanlayıcı\" sekmesinden "
                   + "güncelleme saati ekleyin. Kurulumu kontrol etmenizi öneririz.");
            return m.ToString();
        }

        /// <summary>
        /// Writes one server-prepared setup into the local tables and returns its result. It
        /// returns null when the setup has no alanlar or a blank urun_dugum, when no local source
        /// matches, or when the source already has a mapping with a non-blank urun_dugum.
        /// </summary>
        private static XmlKurulumSonucu Uygula(JObject k)
        {
            var kaynakAdi = Metin(k["kaynak_adi"]);
            var kaynakLinki = Metin(k["kaynak_linki"]);
            var yeniLink = Metin(k["yeni_link"]).Trim();
            var kurulum = k["kurulum"] as JObject;
            var alanlar = kurulum?["alanlar"] as JObject;
            if (alanlar == null || string.IsNullOrWhiteSpace(Metin(alanlar["urun_dugum"]))) return null;

            using (var con = new SQLiteConnection(Baglanti))
            {
                con.Open();

                // Kurulum o kaynağa bakar; müşteri hangi adla eklemiş olursa olsun uygulanır.
                string gercekAd;
                // Finds the local source by link or by name. Ordering on the link comparison puts
                // a link match first, so if source A has the link and source B has the name, A is
                // chosen.
                using (var cmd = new SQLiteCommand(
                    "SELECT kaynak_adi FROM urun_kaynaklari WHERE kaynak_linki = @link OR kaynak_adi = @ad "
                    + "ORDER BY (kaynak_linki = @link) DESC LIMIT 1", con))
                {
                    cmd.Parameters.AddWithValue("@link", kaynakLinki);
                    cmd.Parameters.AddWithValue("@ad", kaynakAdi);
                    gercekAd = cmd.ExecuteScalar()?.ToString();
                }
                if (string.IsNullOrEmpty(gercekAd)) return null;

                using (var cmd = new SQLiteCommand(
                    "SELECT urun_dugum FROM xml_alan_eslestirme WHERE kaynak_adi = @ad LIMIT 1", con))
                {
                    cmd.Parameters.AddWithValue("@ad", gercekAd);
                    var mevcut = cmd.ExecuteScalar();
                    if (mevcut != null && mevcut != DBNull.Value && !string.IsNullOrWhiteSpace(mevcut.ToString()))
                        return null; // müşterinin kendi eşleştirmesi daha önce kaydedilmiş
                }

                // Reads the target table's column names so that only incoming fields existing as
                // columns are written. Unknown keys are dropped, and kaynak_adi is supplied
                // separately from the local name.
                var sutunlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = new SQLiteCommand("PRAGMA table_info(xml_alan_eslestirme)", con))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) sutunlar.Add(r["name"].ToString());
                }
                var gelen = alanlar.Properties()
                    .Where(p => sutunlar.Contains(p.Name)
                        && !string.Equals(p.Name, "kaynak_adi", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Column names are double-quoted and values are bound as @d0, @d1 and so on, in
                // the same order as gelen. For example, fields a and b give ("a", "b") and (@d0,
                // @d1).
                var np = string.Join(", ", gelen.Select(p => "\"" + p.Name + "\""));
                var dp = string.Join(", ", gelen.Select((p, i) => "@d" + i));
                // The link changes only for a non-empty new link that differs exactly from the
                // request's link. An empty yeniLink, or one equal to kaynakLinki, leaves every
                // link untouched.
                var degisecek = yeniLink.Length > 0 && !string.Equals(yeniLink, kaynakLinki, StringComparison.Ordinal);

                // All deletes, inserts and link updates share one transaction, so a failure before
                // Commit leaves the old mapping and corrections in place.
                using (var tx = con.BeginTransaction())
                {
                    // The row is replaced by a delete and an insert, so any column missing from
                    // the setup ends up with its default rather than its old value.
                    using (var cmd = new SQLiteCommand(
                        "DELETE FROM xml_alan_eslestirme WHERE kaynak_adi = @ad", con, tx))
                    {
                        cmd.Parameters.AddWithValue("@ad", gercekAd);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new SQLiteCommand(
                        "INSERT INTO xml_alan_eslestirme (kaynak_adi, " + np + ") VALUES (@ad, " + dp + ")", con, tx))
                    {
                        cmd.Parameters.AddWithValue("@ad", gercekAd);
                        for (int i = 0; i < gelen.Count; i++)
                        {
                            var v = gelen[i].Value;
                            // A JSON null becomes a database NULL, and any other value is stored
                            // as its JSON text.
                            cmd.Parameters.AddWithValue("@d" + i,
                                v != null && v.Type != JTokenType.Null ? (object)v.ToString() : DBNull.Value);
                        }
                        cmd.ExecuteNonQuery();
                    }

                    // The setup's corrections replace this source's existing ones wholesale. An
                    // empty or missing list leaves the source with none.
                    using (var cmd = new SQLiteCommand(
                        "DELETE FROM import_duzeltmeler WHERE kaynak_adi = @ad", con, tx))
                    {
                        cmd.Parameters.AddWithValue("@ad", gercekAd);
                        cmd.ExecuteNonQuery();
                    }
                    var duzeltmeler = kurulum["kdv_duzeltmeleri"] as JArray ?? new JArray();
                    foreach (JObject d in duzeltmeler.OfType<JObject>())
                    {
                        var ham = Metin(d["ham"]);
                        var duz = Metin(d["duzeltilmis"]);
                        using (var cmd = new SQLiteCommand(
                            "INSERT INTO import_duzeltmeler (kaynak_adi, kdv_xml_duzeltilmemis, kdv_xml_duzeltilmis) "
                            + "VALUES (@ad, @ham, @duz)", con, tx))
                        {
                            cmd.Parameters.AddWithValue("@ad", gercekAd);
                            // Empty strings from Metin are stored as NULL.
                            cmd.Parameters.AddWithValue("@ham", ham.Length > 0 ? (object)ham : DBNull.Value);
                            cmd.Parameters.AddWithValue("@duz", duz.Length > 0 ? (object)duz : DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (degisecek)
                    {
                        using (var cmd = new SQLiteCommand(
                            "UPDATE urun_kaynaklari SET kaynak_linki = @yeni WHERE kaynak_adi = @ad", con, tx))
                        {
                            cmd.Parameters.AddWithValue("@yeni", yeniLink);
                            cmd.Parameters.AddWithValue("@ad", gercekAd);
                            cmd.ExecuteNonQuery();
                        }
                        // The new link is also written to the other tables that store a link per
                        // source name, so none of them keeps the old one.
                        foreach (var tablo in new[] { "cron_job", "guncelleme_listesi" })
                        {
                            using (var cmd = new SQLiteCommand(
                                "UPDATE " + tablo + " SET kaynak_linki = @yeni WHERE kaynak_adi = @ad", con, tx))
                            {
                                cmd.Parameters.AddWithValue("@yeni", yeniLink);
                                cmd.Parameters.AddWithValue("@ad", gercekAd);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    tx.Commit();
                }

                // Reports the local name actually used, which can differ from the name in the
                // request.
                return new XmlKurulumSonucu
                {
                    KaynakAdi = gercekAd,
                    Not = Metin(k["not"]),
                    LinkDegisti = degisecek,
                };
            }
        }
    }
}
