/*
 * Runs the per-supplier N11 category matching pass and provides the form's logging, UI-state and
 * settings helpers around it. AppendLog sends every non-blank line to the log file and to the
 * TekUrunLogYayini handler. It then filters, rewords and colours only the lines meant for the user
 * and queues them for the UI. OpenAI usage is read from response JSON, priced by model and added
 * to running totals that each supplier run resets. Settings come from the SQLite row with id 1
 * into _analysisSettings and are pushed into mostly hidden controls. button4_Click walks the
 * checked suppliers in order and calls TekTedarikciKosusuAsync for each; that method prepares
 * category data and stores, then feeds products batch by batch through a one-slot semaphore to
 * ProcessSingleProductAsync.
 */
using FuzzySharp;
using Google.Apis.Drive.v3;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ClientModel;
using System.Data.SQLite;
using System.Drawing;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Permissions;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        /// <summary>
        /// Joins only the non-blank dimensions with " | ". For example, En "30", Boy blank and
        /// Yukseklik "10" give "En: 30 | Yükseklik: 10". All three blank give an empty string.
        /// </summary>
        private string BuildOlcuText(ProductRecord p)
        {
            var parca = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.En)) parca.Add("En: " + p.En);
            if (!string.IsNullOrWhiteSpace(p.Boy)) parca.Add("Boy: " + p.Boy);
            if (!string.IsNullOrWhiteSpace(p.Yukseklik)) parca.Add("Yükseklik: " + p.Yukseklik);
            return string.Join(" | ", parca);
        }
        /// <summary>
        /// Numbers the candidates from 1 and shows each score as a percentage rounded to two
        /// places. For example, a Score of 0.87654 becomes 87.654 and prints as "Skor=%87.65",
        /// formatted with the current culture. The final Trim drops the trailing newline of the
        /// last line.
        /// </summary>
        private string BuildCandidateListText(List<CategoryCandidate> candidates)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== N11 YAPAY ZEKA KATEGORİ ÖNERİLERİ ===");
            for (int i = 0; i < candidates.Count; i++)
            {
                sb.AppendLine($"{i + 1}. {candidates[i].FullPath} | ID={candidates[i].CategoryId} | Skor=%{Math.Round(candidates[i].Score * 100.0, 2)}");
            }
            return sb.ToString().Trim();
        }
        /// <summary>
        /// A null or empty list returns a fixed message instead of an empty string. For each
        /// selection, a chosen value id takes precedence over a custom value, and a selection with
        /// neither prints only its name and Required flag.
        /// </summary>
        private string BuildAttributeResultText(List<ProductAttributeSelection> selections)
        {
            if (selections == null || selections.Count == 0)
                return "Kaydedilecek doldurulmuş özellik bulunamadı.";

            var sb = new StringBuilder();
            for (int i = 0; i < selections.Count; i++)
            {
                var s = selections[i];
                sb.Append($"{i + 1}. {s.AttributeName} | Zorunlu={s.Required}");

                if (!string.IsNullOrWhiteSpace(s.AttrValueId))
                    sb.Append($" | Seçilen={s.AttributeValuesName} ({s.AttrValueId})");
                else if (!string.IsNullOrWhiteSpace(s.CustomValue))
                    sb.Append($" | Custom={s.CustomValue}");

                sb.AppendLine();
            }

            return sb.ToString().Trim();
        }
        /// <summary>
        /// Single entry point for log lines. Blank input is dropped before anything else. Every
        /// other line reaches the file and the TekUrunLogYayini handler, even when the user filter
        /// later hides it, so file logs stay complete while the UI log stays short.
        /// </summary>
        private void AppendLog(string text)
        {
            string fullText = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(fullText))
                return;

            WriteLogToFile(fullText);

            // The handler is copied to a local so a concurrent change between the null check and
            // the call cannot null it. Its exceptions are swallowed so a failing listener cannot
            // break logging.
            var tekYayin = TekUrunLogYayini;
            if (tekYayin != null)
            {
                try { tekYayin(fullText); } catch { }
            }

            if (!ShouldShowInUserLog(fullText))
                return;

            // Colour is chosen from the original text, not the reworded one, so the prefixes
            // GetLogColor looks for still match after MapLogText has replaced a message.
            string uiText = MapLogText(fullText);
            Color color = GetLogColor(fullText);
            EnqueueUiLog(uiText, color);
        }
        private void AppendSection(string title, string content)
        {
        }
        /// <summary>
        /// Hides diagnostic lines from the on-screen log by prefix, case-insensitively. "[USAGE"
        /// also matches "[USAGE-TOPLAM]", so both per-call usage lines and the run summary reach
        /// only the file and the handler.
        /// </summary>
        private bool ShouldShowInUserLog(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.Trim();

            if (t.StartsWith("[SUNUCU MALİYET]", StringComparison.OrdinalIgnoreCase))
                return false;

            if (t.StartsWith("Kategori sorgu metni:", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("Query vector", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("Vector candidate", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("Önizleme #", StringComparison.OrdinalIgnoreCase)) return false;

            if (t.StartsWith("Dönen aday sayısı:", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("Bulunan mağaza sayısı:", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("N11 sorgusu denenen mağaza:", StringComparison.OrdinalIgnoreCase)) return false;

            if (t.StartsWith("Zorunlu doluluk:", StringComparison.OrdinalIgnoreCase)) return false;
            if (t.StartsWith("Local confidence:", StringComparison.OrdinalIgnoreCase)) return false;

            if (t.StartsWith("[USAGE", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
        /// <summary>
        /// Swaps known progress messages for short icon-prefixed texts. Most cases need an exact
        /// match after trimming, but "Seçilen kategori:", "Bu ürün için kullanılan mağaza:" and
        /// "Durdurma isteği alındı" are matched by prefix and keep their own text. Any other line
        /// passes through trimmed.
        /// </summary>
        private string MapLogText(string text)
        {
            string t = text.Trim();

            if (t.Equals("İşlem başlatılmadan önce kategoriler kontrol ediliyor...", StringComparison.OrdinalIgnoreCase))
                return "🔎 Kategori hazırlığı kontrol ediliyor...";

            if (t.Equals("İşlem başlatıldı.", StringComparison.OrdinalIgnoreCase))
                return "▶ İşlem başlatıldı";

            if (t.Equals("Görsel + metin analizi yapılıyor...", StringComparison.OrdinalIgnoreCase))
                return "🧠 Ürün analiz ediliyor...";

            if (t.Equals("N11 kategori adayları hesaplanıyor...", StringComparison.OrdinalIgnoreCase))
                return "📂 Uygun kategoriler aranıyor...";

            if (t.Equals("Aday kategoriler arasından yapay zeka ile seçim yapılıyor...", StringComparison.OrdinalIgnoreCase))
                return "🎯 En uygun kategori seçiliyor...";

            if (t.StartsWith("Seçilen kategori:", StringComparison.OrdinalIgnoreCase))
                return "✅ " + t;

            if (t.Equals("N11 kategori attribute'ları çekiliyor...", StringComparison.OrdinalIgnoreCase))
                return "🧩 Kategori özellikleri alınıyor...";

            if (t.StartsWith("Bu ürün için kullanılan mağaza:", StringComparison.OrdinalIgnoreCase))
                return "🏪 " + t;

            if (t.Equals("Yapay Zeka ile özellikler (attributes) dolduruluyor...", StringComparison.OrdinalIgnoreCase))
                return "🤖 Özellikler dolduruluyor...";

            if (t.Equals("Sonuç sqlite veritabanına kaydediliyor...", StringComparison.OrdinalIgnoreCase))
                return "💾 Sonuç kaydediliyor...";

            if (t.Equals("Tamamlandı.", StringComparison.OrdinalIgnoreCase))
                return "✔ Ürün tamamlandı";

            if (t.Equals("İşlem tamamlandı.", StringComparison.OrdinalIgnoreCase))
                return "🏁 Tüm işlem tamamlandı";

            if (t.Equals("İşlem kullanıcı tarafından durduruldu.", StringComparison.OrdinalIgnoreCase))
                return "⏹ İşlem durduruldu";

            if (t.StartsWith("Durdurma isteği alındı", StringComparison.OrdinalIgnoreCase))
                return "⏸ Durdurma isteği alındı, mevcut ürün tamamlanıyor...";

            return t;
        }
        /// <summary>
        /// The checks run in order and the first match wins. Any line containing "hata" anywhere is
        /// Firebrick, even if it also starts with a success prefix; "[KATEGORİ HAZIRLIĞI HATA] ..."
        /// is one such case. Lines that match nothing fall back to DodgerBlue.
        /// </summary>
        private Color GetLogColor(string text)
        {
            string t = text.Trim();

            if (t.IndexOf("hata", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.StartsWith("[BAŞARISIZ]", StringComparison.OrdinalIgnoreCase))
                return Color.Firebrick;

            if (t.StartsWith("DİKKAT:", StringComparison.OrdinalIgnoreCase) ||
                t.IndexOf("uyarı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.StartsWith("[LİMİT-AŞILDI]", StringComparison.OrdinalIgnoreCase))
                return Color.DarkOrange;

            if (t.StartsWith("Seçilen kategori:", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("Tamamlandı.", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("İşlem tamamlandı.", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[BAŞARILI]", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[OK]", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[BİTTİ]", StringComparison.OrdinalIgnoreCase))
                return Color.ForestGreen;

            if (t.StartsWith("Bu ürün için kullanılan mağaza:", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[GÖNDERİM]", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[TASK-TAKİP]", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("[BAŞLADI]", StringComparison.OrdinalIgnoreCase))
                return Color.DarkCyan;

            return Color.DodgerBlue;
        }

        /// <summary>
        /// Unlike AppendLog, this skips the file write, the user filter and the rewording. The
        /// caller's colour is used as given, and the handler still receives the text.
        /// </summary>
        private void AppendStyledLog(string text, Color color)
        {
            string msg = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(msg))
                return;

            var tekYayin = TekUrunLogYayini;
            if (tekYayin != null)
            {
                try { tekYayin(msg); } catch { }
            }

            EnqueueUiLog(msg, color);
        }

        /// <summary>
        /// When called off the UI thread, it re-posts itself with BeginInvoke and returns at once,
        /// without waiting for the update. The disposal check comes first so nothing is posted to a
        /// control that no longer exists.
        /// </summary>
        private void SetCurrentProductTextSafe(string text)
        {
            if (textBox1.IsDisposed)
                return;

            if (textBox1.InvokeRequired)
            {
                textBox1.BeginInvoke(new Action<string>(SetCurrentProductTextSafe), text);
                return;
            }

            textBox1.Text = text ?? string.Empty;
        }
        /// <summary>
        /// Same re-posting pattern as the text setter, against the form itself. While running,
        /// button4, button1 and comboBox3 are disabled and button5 is enabled; the reverse applies
        /// when idle.
        /// </summary>
        private void SetRunningStateSafe(bool running)
        {
            if (this.IsDisposed)
                return;

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<bool>(SetRunningStateSafe), running);
                return;
            }

            button4.Enabled = !running;
            button5.Enabled = running;
            button1.Enabled = !running;
            comboBox3.Enabled = !running;
        }
        /// <summary>
        /// Called at the start of each supplier run, so the totals and the summary cover one
        /// supplier rather than the whole multi-supplier run.
        /// </summary>
        private void ResetUsageTotals()
        {
            _totalInputTokens = 0;
            _totalOutputTokens = 0;
            _totalTokens = 0;
            _estimatedTotalUsd = 0m;
        }
        /// <summary>
        /// Tries the names in order and returns the first that exists under "usage" and parses as a
        /// long. For example, with names prompt_tokens and input_tokens and usage
        /// {"input_tokens":120}, the result is 120. A null root, a missing usage object or no
        /// parsable name gives 0.
        /// </summary>
        private long ReadUsageToken(JObject root, params string[] names)
        {
            if (root == null) return 0;

            var usage = root["usage"];
            if (usage == null) return 0;

            for (int i = 0; i < names.Length; i++)
            {
                var t = usage[names[i]];
                if (t != null && long.TryParse(t.ToString(), out long v))
                    return v;
            }

            return 0;
        }
        /// <summary>
        /// Prices tokens per million by exact, case-insensitive model name. For gpt-4o-mini, 2,000
        /// input and 500 output tokens give 0.002 × 0.15 + 0.0005 × 0.60 = 0.0006. For
        /// text-embedding-3-small, only input counts, so 10,000 tokens give 0.0002. Any other model
        /// returns 0.
        /// </summary>
        private decimal EstimateCostUsd(string modelName, long inputTokens, long outputTokens)
        {
            string m = (modelName ?? string.Empty).Trim().ToLowerInvariant();

            if (m == "gpt-4o-mini")
            {
                decimal inCost = (inputTokens / 1000000m) * 0.15m;
                decimal outCost = (outputTokens / 1000000m) * 0.60m;
                return inCost + outCost;
            }

            if (m == "text-embedding-3-small")
            {
                decimal inCost = (inputTokens / 1000000m) * 0.02m;
                return inCost;
            }

            return 0m;
        }
        /// <summary>
        /// Accepts both naming schemes for token counts, so the same method can handle responses
        /// that report prompt/completion tokens or input/output tokens. A null root logs a note and
        /// leaves the totals unchanged.
        /// </summary>
        private void LogOpenAiUsage(JObject root, string operationName, string modelName)
        {
            if (root == null)
            {
                AppendLog("[USAGE] " + operationName + " | usage alanı yok");
                return;
            }

            long inputTokens = ReadUsageToken(root, "prompt_tokens", "input_tokens");
            long outputTokens = ReadUsageToken(root, "completion_tokens", "output_tokens");
            long totalTokens = ReadUsageToken(root, "total_tokens");

            // When total_tokens is absent or zero, the total is rebuilt from the two parts so the
            // running total still grows.
            if (totalTokens <= 0)
                totalTokens = inputTokens + outputTokens;

            decimal estUsd = EstimateCostUsd(modelName, inputTokens, outputTokens);

            // These shared totals are updated without a lock. ResetUsageTotals zeroes them and
            // LogOpenAiUsageSummary reports them.
            _totalInputTokens += inputTokens;
            _totalOutputTokens += outputTokens;
            _totalTokens += totalTokens;
            _estimatedTotalUsd += estUsd;

            AppendLog("[USAGE] " +
                      operationName +
                      " | model=" + modelName +
                      " | input=" + inputTokens +
                      " | output=" + outputTokens +
                      " | total=" + totalTokens +
                      " | tahmini=$" + estUsd.ToString("0.000000"));
        }
        /// <summary>
        /// The ranges listed here match the ranges LoadAnalysisSettings accepts: 1 to 4 for images
        /// and 1 to 10 for parallel products. DropDownList limits the user to these items. The
        /// brand text box starts hidden and empty until the mode change handler decides.
        /// </summary>
        private void PrepareSettingsUi()
        {
            comboBox1.Items.Clear();
            comboBox1.Items.Add("1");
            comboBox1.Items.Add("2");
            comboBox1.Items.Add("3");
            comboBox1.Items.Add("4");
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;

            comboBox2.Items.Clear();
            comboBox2.Items.Add(BrandModeOriginal);
            comboBox2.Items.Add(BrandModeCustom);
            comboBox2.Items.Add(BrandModeOther);
            comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;

            comboBox4.Items.Clear();
            comboBox4.Items.Add("1");
            comboBox4.Items.Add("2");
            comboBox4.Items.Add("3");
            comboBox4.Items.Add("4");
            comboBox4.Items.Add("5");
            comboBox4.Items.Add("6");
            comboBox4.Items.Add("7");
            comboBox4.Items.Add("8");
            comboBox4.Items.Add("9");
            comboBox4.Items.Add("10");
            comboBox4.DropDownStyle = ComboBoxStyle.DropDownList;

            textBox2.Visible = false;
            textBox2.Text = string.Empty;
        }
        /// <summary>
        /// Defaults are set before the query, so a missing row, a NULL column or an out-of-range
        /// number keeps the default. For example, a stored gorsel_sayisi of 7 leaves ImageCount at
        /// 1. Open or query errors are not caught here, and button4_Click swallows them.
        /// </summary>
        private void LoadAnalysisSettings()
        {
            _analysisSettings = new AnalysisSettings
            {
                ImageCount = 1,
                BrandMode = BrandModeOriginal,
                CustomBrand = string.Empty,
                ParallelProductCount = 1
            };

            // WAL journaling with a 15,000 ms busy timeout lets this read wait on a locked
            // database instead of failing at once.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source={_targetDbPath};Version=3;Journal Mode=WAL;BusyTimeout=15000;"))
            {
                conn.Open();

                string sql = @"
SELECT gorsel_sayisi, marka_modu, ozel_marka, paralel_urun_sayisi
FROM urun_bazli_kategori_eslestirme_ayar
WHERE id = 1
LIMIT 1;";

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                using (SQLiteDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        int img;
                        if (int.TryParse(Convert.ToString(rdr["gorsel_sayisi"]), out img) && img >= 1 && img <= 4)
                            _analysisSettings.ImageCount = img;

                        // The brand mode text is taken as stored, without checking it against the
                        // three known modes. Only NULL falls back to the original-brand mode.
                        _analysisSettings.BrandMode = rdr["marka_modu"] != DBNull.Value ? Convert.ToString(rdr["marka_modu"]) : BrandModeOriginal;
                        _analysisSettings.CustomBrand = rdr["ozel_marka"] != DBNull.Value ? Convert.ToString(rdr["ozel_marka"]) : string.Empty;

                        int parallel;
                        if (int.TryParse(Convert.ToString(rdr["paralel_urun_sayisi"]), out parallel) && parallel >= 1 && parallel <= 10)
                            _analysisSettings.ParallelProductCount = parallel;
                    }
                }
            }
        }
        /// <summary>
        /// The per-form settings controls are hidden and the brand settings button is shown. The
        /// loaded values are still written into the hidden controls, and a blank brand mode is
        /// normalised before use.
        /// </summary>
        private void ApplyAnalysisSettingsToUi()
        {
            label1.Visible = false;
            comboBox1.Visible = false;

            label6.Visible = false;
            comboBox4.Visible = false;

            button1.Visible = false;

            label2.Visible = false;
            comboBox2.Visible = false;

            label3.Visible = false;
            textBox2.Visible = false;

            btnMarkaAyarlari.Visible = true;
            // The balance label call is not awaited, so this method continues straight on to
            // filling the controls.
            Opencart_Pazaryeri_Entegrasyonu.Services.BakiyeGosterimi.OkuVeYazUrunFiyatliAsync(
                label5, "Bakiye: ", 2, "qwen_n11_urun",
                "  |  Ürün başına: 1 kuruş");

            comboBox1.SelectedItem = _analysisSettings.ImageCount.ToString();

            if (string.IsNullOrWhiteSpace(_analysisSettings.BrandMode))
                _analysisSettings.BrandMode = BrandModeOriginal;

            comboBox2.SelectedItem = _analysisSettings.BrandMode;
            comboBox4.SelectedItem = _analysisSettings.ParallelProductCount.ToString();
            textBox2.Text = _analysisSettings.CustomBrand ?? string.Empty;

            UpdateBrandTextBoxVisibility();
        }
        /// <summary>
        /// The text box appears only in custom-brand mode and only while comboBox2 itself is
        /// visible. Because ApplyAnalysisSettingsToUi hides comboBox2, the box stays hidden there.
        /// When hidden, its text is trimmed but kept.
        /// </summary>
        private void UpdateBrandTextBoxVisibility()
        {
            bool show = string.Equals(comboBox2.Text, BrandModeCustom, StringComparison.OrdinalIgnoreCase);
            textBox2.Visible = show && comboBox2.Visible;

            if (!show)
                textBox2.Text = textBox2.Text.Trim();
        }
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateBrandTextBoxVisibility();
        }
        /// <summary>
        /// The button is disabled during the save, and the finally block re-enables it even after
        /// an exception. The success message appears only when SaveAnalysisSettings returns true.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                button1.Enabled = false;

                if (SaveAnalysisSettings())
                    MessageBox.Show("Ayarlar kaydedildi.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ayarlar kaydedilirken hata oluştu: " + ex.Message);
            }
            finally
            {
                button1.Enabled = true;
            }
        }
        /// <summary>
        /// Its "[USAGE-TOPLAM]" prefix is filtered out of the on-screen log, so this summary is
        /// written only to the file and the handler.
        /// </summary>
        private void LogOpenAiUsageSummary()
        {
            AppendLog("[USAGE-TOPLAM] input=" + _totalInputTokens +
                      " | output=" + _totalOutputTokens +
                      " | total=" + _totalTokens +
                      " | tahmini=$" + _estimatedTotalUsd.ToString("0.000000"));
        }
        private void AppendLineIfHasValue(StringBuilder sb, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                sb.AppendLine(label + ": " + value.Trim());
        }
        /// <summary>
        /// A separator is added only when the builder already has content. For example, appending
        /// "a", then a blank, then "b" yields "a | b".
        /// </summary>
        private void AppendInlineIfHasValue(StringBuilder sb, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (sb.Length > 0) sb.Append(" | ");
                sb.Append(value.Trim());
            }
        }
        /// <summary>
        /// Maps null and DBNull to an empty string so data reader values can be concatenated
        /// without checks.
        /// </summary>
        private string SafeString(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }
        private string ToStr(object value)
        {
            return SafeString(value);
        }
        /// <summary>
        /// Any value that does not parse as an int gives 0, including null, DBNull and text such as
        /// "12.5".
        /// </summary>
        private int ToInt(object value)
        {
            return value == null || value == DBNull.Value || !int.TryParse(Convert.ToString(value), out int result) ? 0 : result;
        }
        /// <summary>
        /// With no supplier selected, the grid is cleared instead of loading.
        /// </summary>
        private async void button2_Click(object sender, EventArgs e)
        {
            string selectedSupplier = comboBox3.SelectedItem != null ? comboBox3.SelectedItem.ToString() : string.Empty;

            if (string.IsNullOrWhiteSpace(selectedSupplier))
            {
                dataGridView1.DataSource = null;
                return;
            }

            await LoadMatchedProductsForSupplierAsync(selectedSupplier);
        }
        /// <summary>
        /// The _isRunning guard ignores clicks while a run is active. The brand check runs next,
        /// and any exception it throws is swallowed, so a failing check does not block the run.
        /// </summary>
        private async void button4_Click(object sender, EventArgs e)
        {
            if (_isRunning)
                return;

            // Marka ayarsız koşu atılmaz — önce N11 Marka Ayarları eksiksiz olacak
            try
            {
                bool hasGeneral = Opencart_Pazaryeri_Entegrasyonu.N11MarkaAyarDeposu.GenelOku() != null;
                bool hasSupplier = Opencart_Pazaryeri_Entegrasyonu.N11MarkaAyarDeposu.TumunuOku().Count > 0;
                if (!hasGeneral && !hasSupplier)
                {
                    if (MessageBox.Show(
                            "Hiç marka ayarı yapılmamış (GENEL ayar da yok).\n\n" +
                            "Ürünlerin hangi markayla gideceği belirlenmeden koşu başlatılamaz.\n" +
                            "Marka Ayarları ekranını şimdi açmak ister misiniz?",
                            "Marka Ayarı Eksik",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        btnMarkaAyarlari_Click(sender, e);
                    }
                    return;
                }
            }
            catch { }
            // Errors while reloading settings are ignored, so the run goes on with whatever
            // _analysisSettings already holds.
            try { LoadAnalysisSettings(); } catch { }

            richTextBox1.Clear();
            grdLog.Rows.Clear();

            // Checked suppliers are used first. When none are checked, the single selected
            // supplier is used instead, and the run stops only when both are empty.
            List<string> secilenler = new List<string>();
            foreach (object o in chkTedarikciler.CheckedItems)
            {
                string s = TedarikciAdi(o);
                if (!string.IsNullOrWhiteSpace(s)) secilenler.Add(s);
            }
            if (secilenler.Count == 0)
            {
                string tek = GetSelectedSupplierSafe();
                if (!string.IsNullOrWhiteSpace(tek)) secilenler.Add(tek);
            }
            if (secilenler.Count == 0)
            {
                MessageBox.Show("Listeden en az bir tedarikçi işaretleyin.");
                return;
            }

            // Suppliers run one after another, with the pause gate awaited before each. The run
            // counts as active from the first supplier to the last, and a stop is cleared only
            // after the last one, so it skips the suppliers that remain.
            _isRunning = true;
            _stopRequested = false;
            SetRunningStateSafe(true);
            try
            {
            for (int i = 0; i < secilenler.Count; i++)
            {
                await DuraklatmaKapisiAsync();
                AppendLog("═════ SIRA " + (i + 1) + "/" + secilenler.Count + ": " + secilenler[i] + " ═════");
                _sayacTedarikci = secilenler[i];
                // The counter update is not awaited, so it runs alongside the supplier pass.
                SayacGuncelleAsync();
                await TekTedarikciKosusuAsync(secilenler[i]);
                // The stop flag is checked after each supplier finishes, so a stop request ends
                // the current supplier's pass and then skips the rest.
                if (_stopRequested) { AppendLog("Durduruldu — kalan tedarikçiler atlandı."); break; }
            }
            }
            finally
            {
                _isRunning = false;
                _stopRequested = false;
                SetRunningStateSafe(false);
            }
        }

        /// <summary>
        /// One supplier's full pass: save settings, refresh the category tree when due, make sure
        /// category vectors exist, load stores, process products and flush pending batches. Each
        /// early return still goes through the finally block.
        /// </summary>
        private async Task TekTedarikciKosusuAsync(string selectedSupplier)
        {
            try
            {
            if (!SaveAnalysisSettings())
                return;

            AppendLog("Seçili tedarikçi: " + selectedSupplier);
            AppendLog("İşlem başlatılmadan önce kategoriler kontrol ediliyor...");
            EnsurePendingTasksTable();

            // N11 kategori ağacı ilk koşuda ve 7 günde bir, penceredeki mağazanın anahtarlarıyla çekilir.
            var kategoriMagazasi = _storeCache?.FirstOrDefault();
            try
            {
                if (kategoriMagazasi != null && N11_kategori_cek.KategoriCekmeGerekliMi())
                    await Task.Run(() => N11_kategori_cek.FetchAndSaveCategoriesAsync(kategoriMagazasi.AppKey, kategoriMagazasi.AppSecret));
            }
            catch (Exception ex) { AppendLog("[KATEGORİ HAZIRLIĞI HATA] " + ex.Message); }

            // The vector check runs twice. If vectors are missing, a sync with the central store
            // is attempted, then the check is repeated; only a second failure stops the pass with
            // a warning dialog.
            bool hasCategoryData = await CheckN11VectorPreparationBeforeStartAsync();
            if (!hasCategoryData)
            {
                AppendLog("[KATEGORİ HAZIRLIĞI] N11 kategori vektörleri eksik; merkezle eşitleniyor...");
                try
                {
                    var vektorAyar = Opencart_Pazaryeri_Entegrasyonu.Services.PlatformVektorAyarlari.Getir("N11");
                    var esitleyici = new Opencart_Pazaryeri_Entegrasyonu.Services.MerkeziVektorEsitleyici(
                        vektorAyar.Platform, vektorAyar.VektorDbYolu, vektorAyar.VektorTablosu,
                        (satir) => { AppendLog("[VEKTÖR] " + satir); });
                    // The sync runs on the thread pool with no cancellation token, and it reports
                    // progress through the "[VEKTÖR]" log lines.
                    var sonuc = await Task.Run(async () =>
                        await esitleyici.EsitleAsync(vektorAyar.KategorileriGetir, System.Threading.CancellationToken.None, int.MaxValue));
                    AppendLog($"[KATEGORİ HAZIRLIĞI] {sonuc.Aciklama} | toplam kategori={sonuc.YerelToplam}");
                }
                catch (Exception ex)
                {
                    AppendLog("[KATEGORİ HAZIRLIĞI HATA] " + ex.Message);
                }
            }

            hasCategoryData = await CheckN11VectorPreparationBeforeStartAsync();
            if (!hasCategoryData)
            {
                MessageBox.Show(
                    "Kategori vektörleri otomatik hazırlanamadı. Önce Kategori Eşleştirme formundan Pazaryeri Kategorilerini Yapay Zeka İçin Hazırla bölümünden N11 'i seçerek başlatın ve bitmesini bekleyin",
                    "N11 Kategori Verisi Eksik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // _isRunning is also set by button4_Click for the whole run. Early returns before
            // this point still reach the finally block, which flushes logs.
            _isRunning = true;

            SatisFiltreCacheTemizle();

            // The cache is emptied before the stores for the new supplier are fetched, so stale
            // stores from the previous supplier are not used for processing.
            _storeCache = new List<N11StoreInfo>();
            SetRunningStateSafe(true);
            ResetUsageTotals();

            AppendLog("İşlem başlatıldı.");

            _storeCache = await GetAllN11StoresAsync(selectedSupplier);
            // Pending batches are cleared before any product is processed. The matching flush runs
            // after all product tasks finish.
            ClearPbN11PendingBatches();

            if (_storeCache == null || _storeCache.Count == 0)
            {
                AppendLog("Kullanılabilir N11 mağazası bulunamadı.");
                return;
            }

            AppendLog("Bulunan mağaza sayısı: " + _storeCache.Count);

            AppendLog("Paralel işlem sayısı: " + 1);

            // The producer loop runs on the thread pool. The semaphore has one slot: the loop
            // takes it before picking a product, and that product's task releases it in its
            // finally block. As a result, products are processed one at a time while the next
            // batch can be loaded between them.
            await Task.Run(async () =>
            {
                Queue<ProductRecord> urunKuyrugu = new Queue<ProductRecord>();
                HashSet<string> islemdekiUrunler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                object queueLock = new object();
                bool isFetchingBatch = false;
                using (var semaphore = new SemaphoreSlim(1, 1))
                {
                    List<Task> productTasks = new List<Task>();
                    bool kaynakTamamlandi = false;

                    // The stop flag is checked only here, so a stop lets the current product
                    // finish before the loop exits and waits for its task.
                    while (!_stopRequested)
                    {
                        productTasks.RemoveAll(t => t.IsCompleted);

                        await semaphore.WaitAsync().ConfigureAwait(false);

                        ProductRecord nextProduct = null;
                        lock (queueLock)
                        {
                            if (urunKuyrugu.Count > 0)
                            {
                                nextProduct = urunKuyrugu.Dequeue();
                            }
                        }

                        // Only one batch load may run at a time, guarded by isFetchingBatch under
                        // the queue lock. If a load is already running, the slot is given back and
                        // the loop retries after 250 ms.
                        if (nextProduct == null && !kaynakTamamlandi)
                        {
                            bool shouldFetch = false;
                            lock (queueLock)
                            {
                                if (urunKuyrugu.Count == 0 && !isFetchingBatch)
                                {
                                    isFetchingBatch = true;
                                    shouldFetch = true;
                                }
                            }

                            if (shouldFetch)
                            {
                                // Up to 1,000 products are requested per batch, and the set of
                                // in-flight product codes is passed along. A null or empty result
                                // marks the source as finished.
                                var loaded = await LoadNextProductBatchAsync(
                                    selectedSupplier,
                                    1000,
                                    islemdekiUrunler 
                                ).ConfigureAwait(false);

                                lock (queueLock)
                                {
                                    if (loaded != null && loaded.Count > 0)
                                    {
                                        foreach (var p in loaded)
                                            urunKuyrugu.Enqueue(p);

                                        AppendLog("Yeni ürün batch yüklendi: " + loaded.Count);
                                    }
                                    else
                                    {
                                        kaynakTamamlandi = true;
                                    }

                                    isFetchingBatch = false;
                                }
                            }
                            else
                            {
                                semaphore.Release();
                                await Task.Delay(250).ConfigureAwait(false);
                                continue;
                            }

                            lock (queueLock)
                            {
                                if (urunKuyrugu.Count > 0)
                                    nextProduct = urunKuyrugu.Dequeue();
                            }
                        }

                        if (nextProduct == null)
                        {
                            semaphore.Release();

                            bool kaynakBitti;
                            lock (queueLock)
                            {
                                // The loop ends only when an empty batch has marked the source as
                                // finished, the queue is empty and no product codes are still in
                                // flight. Until then it keeps polling at 250 ms.
                                kaynakBitti = (kaynakTamamlandi && islemdekiUrunler.Count == 0 && urunKuyrugu.Count == 0);
                            }

                            if (kaynakBitti)
                            {
                                AppendLog("İşlenecek ürün kalmadı.");
                                break;
                            }

                            await Task.Delay(250).ConfigureAwait(false);
                        }
                        else
                        {
                            lock (queueLock)
                            {
                                // The code is recorded as in flight before the task starts, and
                                // the finally block removes it. The end-of-source check therefore
                                // cannot succeed while a product is still being handled.
                                islemdekiUrunler.Add(nextProduct.UrunKodu);
                            }

                            var currentProduct = nextProduct;

                            productTasks.Add(Task.Run(async () =>
                            {
                                try
                                {
                                    // Arka plan paralel işlem — UI thread'in CPU'ya erişimi
                                    // her zaman önce gelsin diye thread önceliğini düşür
                                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;

                                    // Errors from one product are logged with its code and do not
                                    // stop the loop. The finally block always frees the code and
                                    // the semaphore slot.
                                    await ProcessSingleProductAsync(_storeCache, currentProduct, false, true).ConfigureAwait(false);
                                }
                                catch (Exception exInner)
                                {
                                    AppendLog("Ürün işlenirken hata oluştu (" + currentProduct.UrunKodu + "): " + exInner.Message);
                                }
                                finally
                                {
                                    lock (queueLock)
                                    {
                                        islemdekiUrunler.Remove(currentProduct.UrunKodu);
                                    }
                                    semaphore.Release();
                                }
                            }));

                            nextProduct = null;
                        }
                    }

                    // All started product tasks are awaited before the pending batches are
                    // flushed, so the flush sees every product's result.
                    await Task.WhenAll(productTasks).ConfigureAwait(false);
                    await FlushAllPendingPbN11BatchesAsync().ConfigureAwait(false);
                }
            });

            // A stop request skips the completion message. The flags themselves are cleared by
            // button4_Click.
            if (_stopRequested)
            {
                AppendLog("İşlem kullanıcı tarafından durduruldu.");
                return;
            }

            AppendLog("İşlem tamamlandı.");
            return;
            }
            catch (Exception exStart)
            {
                // Any exception from preparation or processing that escapes the inner handlers
                // ends this supplier's pass. It is logged and shown in a dialog.
                AppendLog("Başlatma hatası: " + exStart.Message);
                MessageBox.Show("Başlatma sırasında hata oluştu: " + exStart.Message);
            }
            finally
            {
                // Logs are flushed here; button4_Click clears the running flags after the last
                // supplier.
                FlushPendingLogs(true);
            }
        }
    }
}
