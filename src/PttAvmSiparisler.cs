using System.Drawing;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Ana pencerenin "PttAVM" sipariş menüsünün açtığı pencere. Bu sürümün PttAVM SOAP istemcisinde
    /// (PttavmService) sipariş işlemi yok; pencere bunu söyler.
    /// </summary>
    public class PttAvmSiparisler : Form
    {
        public PttAvmSiparisler()
        {
            Text = "PttAVM Siparişleri";
            Size = new Size(520, 160);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "PttAVM sipariş servisi bu sürümün PttAVM istemcisinde bulunmuyor."
            });
        }
    }
}
