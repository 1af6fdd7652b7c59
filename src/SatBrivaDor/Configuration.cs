/*
 * Dialog that shows the TipoEquipamentoSat appSetting in its read-only text box once it is built.
 */
using System.Configuration;
using System.Windows.Forms;

namespace SatBrivaDor
{
    public partial class Configuration : Form
    {
        public Configuration()
        {
            InitializeComponent();

            textBoxTipoEquipamento.Text = ConfigurationManager.AppSettings.Get("TipoEquipamentoSat");
        }
    }
}
