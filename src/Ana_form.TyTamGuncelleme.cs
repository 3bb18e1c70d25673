/*
 * Runs the full Trendyol stock and price pass over all stores, or a check-only pass, from the
 * form. It checks shared form state first: the running flag, the manually started updates and the
 * cancellation source. Batch callers wait for manual updates to finish, while interactive callers
 * are told to retry. After confirmation it sets the flag, start time and progress, then runs
 * TyTumMagazalariEsitleAsync on the thread pool with a new token.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        /// <summary>
        /// Returns true only when a pass was actually started, even if it later stopped or failed;
        /// refusals, stop requests and declined dialogs return false.
        /// </summary>
        private async Task<bool> TyTamGuncellemeBaslatAsync(bool sadeceKontrol = false, bool topluCalisma = false)
        {
            if (topluCalisma)
            {
                // Elle başlatılmış güncellemeler bitene kadar beklenir, ardından kendiliğinden devam edilir.
                if (!_tyTamGuncellemeCalisiyor && !_tyElleCalisanlar.IsEmpty)
                {
                    TyLog("[TY] Elle başlatılmış stok ve fiyat güncellemesi sürüyor (" + string.Join(", ", _tyElleCalisanlar.Keys) + "); bitince Tam güncelleme başlayacak.");
                    // Polls every two seconds with no timeout, so a batch run waits as long as any
                    // manual update stays registered.
                    while (!_tyElleCalisanlar.IsEmpty)
                        await System.Threading.Tasks.Task.Delay(2000);
                }
            }
            if (_tyTamGuncellemeCalisiyor)
            {
                // A batch caller never sees the stop prompt and simply skips while a pass is
                // running.
                if (topluCalisma) return false;
                // Starting again while a pass runs works as a stop button: on confirmation the
                // current token is cancelled, and the running loop decides where it halts.
                if (CalisanGuncellemeDurdurulsunMu("Trendyol", _tyBaslangic, _tyIlerleme))
                {
                    try { _tyTamGuncellemeIptal?.Cancel(); } catch { }
                    TyLog("[TY] Kullanıcı durdurmayı onayladı; sıradaki partiler ve mağazalar gönderilmeyecek.");
                }
                return false;
            }
            if (!_tyElleCalisanlar.IsEmpty)
            {
                MessageBox.Show(this, "Şu an elle Trendyol stok ve fiyat güncellemesi sürüyor (" + string.Join(", ", _tyElleCalisanlar.Keys) + ")." + Environment.NewLine + "Bitince Tam güncellemeyi başlatın.", "Trendyol Stok + Fiyat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            string onOnay = sadeceKontrol
                ? "SADECE KONTROL: Trendyol'a HİÇBİR ŞEY gönderilmez." + Environment.NewLine + Environment.NewLine
                  + "Tüm Trendyol mağazaları dolaşılır; Trendyol'daki stok ve fiyatlar okunur, bizim değerlerle karşılaştırılır ve gönderilecek olanlar Trendyol > Envanter > \"Güncelleme Sonuçları\" ekranına yazılır." + Environment.NewLine + Environment.NewLine
                  + "Başlatılsın mı?"
                : "Tüm Trendyol mağazaları tek tek dolaşılacak." + Environment.NewLine + Environment.NewLine
                  + "Her mağazada Trendyol'daki stok ve fiyatlar okunur, bizim değerlerle karşılaştırılır ve YALNIZ farklı olanlar gönderilir. Bizim olmayan ürünlere dokunulmaz." + Environment.NewLine + Environment.NewLine
                  + "Kritik stok altındaki, kara listedeki, kâr oranı ya da fiyatı olmayan ürünlerin stoğu SIFIRLANIR (satışa kapanır); bu ürünlere fiyat gönderilmez." + Environment.NewLine + Environment.NewLine
                  + "Trendyol'un \"KDV girmeniz gerekmektedir\" diye reddettiği ürünler satışta kalmasın diye otomatik olarak ARŞİVE alınır (silinmez; panelden arşivden çıkarılabilir)." + Environment.NewLine + Environment.NewLine
                  + "Göndermeden farklara bakmak için Trendyol > \"Envanter (Trendyol ile karşılaştır)\" ekranını kullanabilirsiniz." + Environment.NewLine + Environment.NewLine
                  + "Devam edilsin mi?";
            // Batch runs skip the confirmation dialog.
            if (!topluCalisma && MessageBox.Show(onOnay, "Trendyol Stok + Fiyat", MessageBoxButtons.YesNo, sadeceKontrol ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;

            _tyTamGuncellemeCalisiyor = true;
            _tyBaslangic = DateTime.Now;
            _tyIlerleme = sadeceKontrol ? "Sadece Kontrol başlıyor" : "başlıyor";
            _tyTamGuncellemeIptal = new System.Threading.CancellationTokenSource();
            var ct = _tyTamGuncellemeIptal.Token;
            try
            {
                // Task.Run moves the store loop off the UI thread; awaiting it means the finally
                // block runs only after the loop ends.
                await System.Threading.Tasks.Task.Run(() => TyTumMagazalariEsitleAsync(sadeceKontrol, ct));
            }
            catch (OperationCanceledException)
            {
                TyLog("[TY] Durduruldu.");
            }
            catch (Exception ex)
            {
                TyLog("[TY][HATA] Beklenmedik hata: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so an error or cancellation cannot leave the flag set and
                // block every later start.
                _tyTamGuncellemeCalisiyor = false;
            }
            return true;
        }
    }
}
