using System.Windows.Forms;

namespace Tekla_MIVITIX_export
{
    /// <summary>
    /// Asks for the LCA service's user name and password. OK and Cancel close it with their
    /// DialogResult.
    /// </summary>
    public partial class FormApiLogin : Form
    {
        public FormApiLogin()
        {
            InitializeComponent();
            Text = Constants.APPLICATION_NAME;
        }
    }
}
