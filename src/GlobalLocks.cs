using System.Threading;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>Uygulama genelinde paylaşılan kilitler.</summary>
    public static class GlobalLocks
    {
        /// <summary>opencartdb.sqlite'a yazan zamanlanmış işleri sıraya koyar.</summary>
        public static readonly SemaphoreSlim SQLiteSemaphore = new SemaphoreSlim(1, 1);
    }
}
