/*
 * Displays a contact card by setting m_LyncControl.Source to the given address.
 */
namespace PeldeRex {
    public partial class UserContactCard : System.Windows.Controls.UserControl {
        public UserContactCard(string userEmail) {
            InitializeComponent();
            m_LyncControl.Source = userEmail;
        }
    }
}
