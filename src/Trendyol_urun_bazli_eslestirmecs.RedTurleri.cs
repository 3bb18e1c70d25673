/*
 * Parses JSON text off the calling thread and builds the Trendyol category embedding vectors
 * before product work starts. Vector preparation checks a shared cache under its lock and returns
 * early once any vectors exist. Otherwise it takes one AI turn through a gate and scope. Two enums
 * name the ways a rejection is handled and the combinable issue kinds behind it.
 */
using System;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using FuzzySharp;
using System.Drawing.Drawing2D;
using Newtonsoft.Json.Linq;
using MySqlX.XDevAPI;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Opencart_Pazaryeri_Entegrasyonu.Services;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        /// <summary>
        /// Parsing runs on a thread-pool thread. Null input becomes an empty string, which
        /// JObject.Parse rejects, so null, empty or malformed text all return null instead of
        /// throwing. Callers must check for null.
        /// </summary>
        private async Task<JObject> ParseToJObjectAsync(string jsonText)
        {
            try
            {
                return await Task.Run(() => JObject.Parse(jsonText ?? string.Empty));
            }
            catch (Exception) { return null; }
        }

        private async Task PrepareQwenCategoryVectorsAsync()
        {
            int readyCount;
            // The count is read under the cache lock because the cache may be filled from another
            // flow. A cache holding any vector counts as ready.
            lock (_qwenCategoryVectorCacheLock)
            {
                readyCount = _qwenCategoryVectorCache == null ? 0 : _qwenCategoryVectorCache.Count;
            }
            if (readyCount > 0)
            {
                AppendLog("[AI KATEGORİ HAZIR] " + readyCount.ToString() + " Trendyol kategori vektörü zaten RAM'de hazır.");
                return;
            }

            var outerLease = _currentAiTurnLease.Value;
            // When this flow already holds an AI turn lease, the cache is filled inside that turn
            // without waiting on the gate or opening a new scope.
            if (outerLease != null)
            {
                await EnsureQwenCategoryVectorsAsync();
                return;
            }

            CancellationToken token = GetRunCancellationToken();
            AppendLog("[AI KATEGORİ HAZIRLIĞI] her embedding isteğinde " + QwenEmbeddingBatchSize.ToString() + " kategori işlenecek.");
            AppendLog("[AI KATEGORİ SIRASI BEKLİYOR] Kategori vektörleri arka arkaya üretildiği sürece tek AI sırası korunacak.");
            // The wait sits before the try, so a cancelled wait releases nothing.
            await _aiWholeProductTurnGate.WaitAsync(token);

            var lease = BeginAiTurnScope("TRENDYOL_KATEGORİ_HAZIRLIĞI");
            try
            {
                await EnsureQwenCategoryVectorsAsync();
                lock (_qwenCategoryVectorCacheLock)
                {
                    readyCount = _qwenCategoryVectorCache == null ? 0 : _qwenCategoryVectorCache.Count;
                }
                AppendLog("[AI KATEGORİ HAZIR] " + readyCount.ToString() + " Trendyol kategori vektörü tamamlandı; ürün işlemleri başlayabilir.");
            }
            finally
            {
                // The scope ends before the gate is released, and both happen even when filling
                // throws.
                await EndAiTurnScopeAsync(lease, outerLease);
                _aiWholeProductTurnGate.Release();
            }
        }

        private enum RejectTreatmentType
        {
            CategoryOrAttribute = 0,
            Origin = 1,
            Text = 2,
            ForbiddenWord = 3,
            BrandManual = 4,
            ImageManual = 5,
            RuleManual = 6,
            TechnicalRetry = 7
        }

        /// <summary>
        /// Bit values let issues combine, e.g. Category | Text = 9. Category and Attribute stay
        /// separate bits, though the treatment enum joins them.
        /// </summary>
        [Flags]
        private enum RejectIssueFlags
        {
            None = 0,
            Category = 1,
            Attribute = 2,
            Origin = 4,
            Text = 8,
            ForbiddenWord = 16,
            BrandManual = 32,
            ImageManual = 64,
            RuleManual = 128,
            TechnicalRetry = 256
        }
    }
}
