using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    // AMAZON ÜRÜN İÇİN ASENKRON ÜCRET KESİCİ
    // Her ürün anahtarı için eşleştirme ücretini MerkeziVektorDeposu.UcretKesAsync üzerinden
    // (Amazon parametreleriyle) yalnızca bir kez keser; kesilen anahtarlar _kesilenler kümesinde tutulur.
    public static class AmazonUrunUcreti
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "abc" and "ABC" count as one product. The set
        /// lives only in memory and starts empty in each process.
        /// </summary>
        private static readonly HashSet<string> _kesilenler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _kilit = new object();

        public static async Task KesAsync(string urunAnahtari, CancellationToken ct)
        {
            string k = (urunAnahtari ?? "").Trim();
            if (k.Length == 0) return;
            // A key is added only after a charge succeeds, so if both attempts fail the exception
            // propagates and a later call for the same key tries again.
            lock (_kilit) { if (_kesilenler.Contains(k)) return; }
            // İlk deneme başarısız olursa kısa bir beklemeden sonra bir kez daha denenir.
            try { await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_urun", "Amazon", k, "AMZ_URUN_ESLESTIRME", ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { await Task.Delay(750, ct).ConfigureAwait(false); await MerkeziVektorDeposu.UcretKesAsync("qwen_amazon_urun", "Amazon", k, "AMZ_URUN_ESLESTIRME", ct).ConfigureAwait(false); }
            lock (_kilit) { _kesilenler.Add(k); }
        }
    }
}
