// Stand-in for the Lync SDK's WPF controls (Microsoft.Lync.Controls), which no registry serves
// here: a plain control that holds the contact's address and draws nothing.
namespace Microsoft.Lync.Controls
{
    public class ContactCard : System.Windows.Controls.Control
    {
        public string Source { get; set; }
    }
}
