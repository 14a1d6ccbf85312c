/*
 * Window logic that, once loaded, checks for a running Lync client, collects the Uri of every
 * contact in the client's groups into users and shows them in listBox1. It also reports a
 * contact's availability code and sends plain-text instant messages. A message reuses an open
 * two-participant conversation whose other party matches the target Uri, or starts a new
 * conversation. The client and automation fields are reassigned by listContacts and sendMessage,
 * and RemoteUserUri is shared by sendMessage and the ConversationAdded handler. Sends are
 * asynchronous and complete in SendMessageCallback.
 */
using System;
namespace ContactCardDesktop {
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Collections.Generic;
    using Microsoft.Lync.Model;
    using Microsoft.Win32;
    using Microsoft.Lync.Model.Extensibility;
    using Microsoft.Lync.Model.Group;
    using Microsoft.Lync.Model.Conversation;

    /// <summary>
    /// Window1 implements this contract; contactStatus expects an address without the "sip:" prefix
    /// and returns -1 when it cannot be resolved.
    /// </summary>
    public interface PeldeRex {
        // Provera da li je lync klient instaliran kod klijenta
        bool isLyncInstalled();
        // Status kontakta (online, busy, do not disturb...)
        int contactStatus(string userUri);
    }

    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, PeldeRex {

        // Klijent za rad sa lync klijentom
        Microsoft.Lync.Model.LyncClient client;
        // Automatizacija lync klijenta
        Microsoft.Lync.Model.Extensibility.Automation automation;
        /// <summary>
        /// listContacts appends to this list on every call and never clears it, and a
        /// List&lt;String&gt; raises no change notifications, so listBox1 shows what the list holds
        /// when it is bound.
        /// </summary>
        public List<String> users = new List<String>();
        /// <summary>
        /// Inicijalizacija prozora
        /// </summary>
        public Window1() {
            InitializeComponent();
        }

        // Citanje svih kontakata
        public void listContacts() {
                // These calls overwrite the shared client and automation fields, which sendMessage
                // also reassigns.
                automation = LyncClient.GetAutomation();
                client = LyncClient.GetClient(false);
                ContactManager contactManager = client.ContactManager;

                GroupCollection groupCollection = contactManager.Groups;
                // Walks every contact in every group by index and collects each contact's Uri into
                // users.
                for (int j = 0; j < groupCollection.Count;++j) {
                    Group group = groupCollection[j];

                    for (int i = 0; i < group.Count; ++i) {
                        Contact contact = group[i];
                        // A contact that belongs to several groups is added once per group, so
                        // users can hold the same Uri more than once.
                        users.Add(contact.Uri);
                    }
                }
        }


        // Provera da li je lync klient instaliran
        public bool isLyncInstalled() {
            bool installed = false;
            // Installed means only that GetClient returned a non-null client.
            LyncClient lyncClient = LyncClient.GetClient(false);
            if (lyncClient != null)
                installed = true;
            return installed;
        }

        public int contactStatus(string userUri) {
            userUri = "sip:" + userUri;
            LyncClient lyncClient = LyncClient.GetClient(false);
            if (lyncClient != null) {
                ContactManager contactManager = lyncClient.ContactManager;
                if (contactManager != null) {
                    Contact userContact = contactManager.GetContactByUri(userUri);
                    // The result is the hash code of the object returned for Availability, not the
                    // object itself.
                    if (userContact != null)
                        return userContact.GetContactInformation(ContactInformationType.Availability).GetHashCode();
                    
                }
            }

            // Reached when there is no client, no contact manager or no contact for the Uri.
            return -1;
        }

        /// <summary>
        /// Finishes a BeginSendMessage started in this class; both callers pass the modality as the
        /// async state, which the cast below relies on. Only LyncClientException is caught and
        /// shown.
        /// </summary>
        private void SendMessageCallback(IAsyncResult ar) {
            // Get the modality from the AsyncState property
            InstantMessageModality modality = (InstantMessageModality)ar.AsyncState;
            try {

                modality.EndSendMessage(ar);
            } catch (LyncClientException lyncClientException) {
                MessageBox.Show("Lync Client Exception on EndSendMessage " + lyncClientException.Message);
            }
        }

        /// <summary>
        /// This handler and the next are attached to a remote participant's instant message
        /// modality and do nothing.
        /// </summary>
        private void ConversationTest_IsTypingChanged(object sender, IsTypingChangedEventArgs e) {
        }

        private void ConversationTest_InstantMessageReceived(object sender, MessageSentEventArgs e) {
        }

        private void Conversation_ParticipantAdded(object sender, ParticipantCollectionChangedEventArgs e) {

            Console.WriteLine("Participant Added Start");
           
                // Only remote participants get the event registrations and the greeting; the local
                // user joining is ignored.
                if (!e.Participant.IsSelf) {
                    Console.WriteLine("Participant Added Middle");
                    // register for the InstantMessageReceived and IsTypingChanged events on the participant Instant Message modality
                    if (((Conversation)sender).Modalities.ContainsKey(ModalityTypes.InstantMessage)) {
                        ((InstantMessageModality)e.Participant.Modalities[ModalityTypes.InstantMessage]).InstantMessageReceived += new EventHandler<MessageSentEventArgs>(ConversationTest_InstantMessageReceived);
                        ((InstantMessageModality)e.Participant.Modalities[ModalityTypes.InstantMessage]).IsTypingChanged += new EventHandler<IsTypingChangedEventArgs>(ConversationTest_IsTypingChanged);
                        
                    }

                    // send the hello world message
                    Conversation conversation = (Conversation)sender;
                    InstantMessageModality modality = (InstantMessageModality)conversation.Modalities[ModalityTypes.InstantMessage];
                    IDictionary<InstantMessageContentType, string> dictionary = new Dictionary<InstantMessageContentType, string>();
                    dictionary.Add(InstantMessageContentType.PlainText, "Hello World");
                    // The fixed "Hello World" text is sent only if sending is possible right now;
                    // otherwise nothing is sent and nothing retries.
                    if (modality.CanInvoke(ModalityAction.SendInstantMessage)) {
                        modality.BeginSendMessage(dictionary, SendMessageCallback, modality);
                    }
                    
                }
                Console.WriteLine("Participant Added End");
        }

        private void conversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e) {
            System.Console.WriteLine("Conversation Added Start");
            // Subscribing before AddParticipant lets the handler see the participant added on the
            // next line.
            e.Conversation.ParticipantAdded += new EventHandler<ParticipantCollectionChangedEventArgs>(Conversation_ParticipantAdded);
            // Depends on the client field and on RemoteUserUri, both assigned in sendMessage.
            e.Conversation.AddParticipant(client.ContactManager.GetContactByUri(RemoteUserUri));
            Console.WriteLine("Conversation Added End");
        }

        /// <summary>
        /// Empty until sendMessage sets it.
        /// </summary>
        private string RemoteUserUri="";
        // RemoteUserUri - URI kontakta kojem se salje poruka

        // Ova funkcija pronalazi postojecu ili otvara novu sesiju i salje poruku
        public void sendMessage(String userUri, String message) {
            automation = LyncClient.GetAutomation();
            client = LyncClient.GetClient(false);
            // The caller passes a bare address, as for contactStatus; the lookup and
            // AddParticipant below use this value.
            RemoteUserUri = "sip:" + userUri;
            ConversationManager conversationManager = client.ConversationManager;
            Conversation conversation = null;

            
            IList<Conversation> conversations = conversationManager.Conversations;
            bool found = false;
            // The found flag stops the scan at the first match, so when several conversations
            // qualify the earliest one in the list wins.
            for (int i = 0; i < conversations.Count && found == false;++i) {
                Conversation con = conversations[i];
                IList<Participant> participants = con.Participants;
                    if (participants.Count == 2) {
                        Participant participant1 = participants[1];
                        Contact contact = participant1.Contact;
                        Console.WriteLine(contact.Uri);
                        if (contact.Uri == RemoteUserUri) {
                            conversation = con;
                            found = true;
                        }

                    }
            
    
            }
            if (found == false){
                // No match: a new conversation is created and the target contact, looked up by the
                // prefixed Uri, is added to it.
                conversation = conversationManager.AddConversation();
                conversation.AddParticipant(client.ContactManager.GetContactByUri(RemoteUserUri));
            }  
            else {
                Console.WriteLine("Conversation Found");
            }          
            // The plain-text content is sent to the whole conversation through its InstantMessage
            // modality.
            InstantMessageModality modality = (InstantMessageModality)conversation.Modalities[ModalityTypes.InstantMessage];
            IDictionary<InstantMessageContentType, string> dictionary = new Dictionary<InstantMessageContentType, string>();
            dictionary.Add(InstantMessageContentType.PlainText, message);
            // If the modality cannot send yet, for example right after a new conversation is
            // created, the message is sent once sending becomes available.
            if (modality.CanInvoke(ModalityAction.SendInstantMessage)) {
                modality.BeginSendMessage(dictionary, SendMessageCallback, modality);
            }
            else {
                // Declared as null first so the lambda can refer to itself when it unsubscribes.
                EventHandler<ModalityActionAvailabilityChangedEventArgs> sendWhenAvailable = null;
                sendWhenAvailable = (sender, e) => {
                    if (e.Action == ModalityAction.SendInstantMessage && e.IsAvailable) {
                        // Unsubscribing before sending keeps later availability changes from
                        // sending the same message again.
                        modality.ActionAvailabilityChanged -= sendWhenAvailable;
                        modality.BeginSendMessage(dictionary, SendMessageCallback, modality);
                    }
                };
                modality.ActionAvailabilityChanged += sendWhenAvailable;
            }
            // Console diagnostics only; they run whether or not the send has completed.
            if (client != null)
                Console.WriteLine("IMAM CLIENT");
            if (automation != null)
                Console.WriteLine("IMAM AUTOMATION");
            Console.WriteLine("Message Sent");
        }

        /// <summary>
        /// Contacts are read and bound only when a client is found; otherwise listBox1 stays empty.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            if (isLyncInstalled()) {
                listContacts();
                listBox1.ItemsSource = users;
            }
        }
    }
}
