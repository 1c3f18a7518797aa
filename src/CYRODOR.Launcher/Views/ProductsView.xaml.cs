using System.Windows.Controls;
using CYRODOR.Licensing;

namespace CYRODOR.Launcher.Views
{
    /// <summary>Aba Produtos: o painel de programas e, ao lado, a licença gravada neste computador, com a validade em horário local.</summary>
    public partial class ProductsView : UserControl
    {
        public ProductsView()
        {
            InitializeComponent();
            Loaded += (_, _) => ShowLicense();
        }

        private void ShowLicense()
        {
            try
            {
                // A null payload means no license has been saved yet, and that case gets its own
                // message.
                LicensePayload? payload = LicenseValidator.Verify(LicenseStore.LoadToken(), null);
                LicenseInfo.Text = payload != null
                    ? $"Licença deste computador: {payload.License} · válida sem internet até {payload.ExpiresAt.ToLocalTime():dd/MM/yyyy HH:mm} · renova a cada 24 h."
                    : "Licença deste computador: ainda não gravada (entre com internet).";
            }
            catch
            {
                // Any error while reading or checking the license leaves the line blank instead of
                // breaking the tab.
                LicenseInfo.Text = "";
            }
        }
    }
}
