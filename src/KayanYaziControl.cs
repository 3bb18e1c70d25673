using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Ana formun üstündeki kayan duyuru yazısı (elementHost1'in içindeki WPF denetimi).
    /// Mağaza abonelik özetindeki kayıtları tek satırda birleştirip sağdan sola kaydırır.
    /// </summary>
    public class KayanYaziControl : UserControl
    {
        private const string DuyurularUrl = "https://www.privafen.com/opencart_pazaryeri_entegrasyonu/duyurular.php";
        private const double AdimPiksel = 2;
        private readonly Canvas _tuval = new Canvas();
        private readonly TextBlock _yazi = new TextBlock();
        private readonly DispatcherTimer _zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        private double _konum;

        public KayanYaziControl()
        {
            _tuval.Children.Add(_yazi);
            Content = _tuval;
            _zamanlayici.Tick += (s, e) => Kaydir();
        }

        /// <summary>Kayan satırda o an gösterilen metin.</summary>
        public string Metin => _yazi.Text;

        /// <summary>
        /// Sunucudaki duyuruları (duyurular.php, en yenisi önce) okur, MagazaDataReader'ın
        /// döndürdüğü abonelik özetindeki kayıtlarla ("Platform: Mağaza (N gün)", dört boşlukla
        /// ayrılmış) " • " ile tek satırda birleştirir ve kaydırmayı baştan başlatır. Duyurular
        /// okunamazsa yalnız özet gösterilir.
        /// </summary>
        public async Task LoadAndCombineAnnouncementsAsync(string responseText)
        {
            var parcalar = new List<string>();
            try
            {
                var yanit = JObject.Parse(await OturumServisi.TokenluGetirAsync(DuyurularUrl));
                if (yanit["success"]?.Value<bool>() == true && yanit["duyurular"] is JArray duyurular)
                    parcalar.AddRange(duyurular.Select(d => d["metin"]?.ToString()).Where(m => !string.IsNullOrWhiteSpace(m)));
            }
            catch { }
            parcalar.AddRange((responseText ?? "")
                .Split(new[] { "    " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => k.Length > 0));
            _yazi.Text = string.Join("  •  ", parcalar);
            _konum = ActualWidth;
            Canvas.SetLeft(_yazi, _konum);
            _zamanlayici.Start();
        }

        public void StopAnimation() => _zamanlayici.Stop();

        private void Kaydir()
        {
            _konum -= AdimPiksel;
            // Yazı soldan tamamen çıkınca (yaklaşık karakter başına 7 piksel) sağdan yeniden girer.
            if (_konum < -(_yazi.Text ?? "").Length * 7) _konum = ActualWidth;
            Canvas.SetLeft(_yazi, _konum);
        }
    }
}
