// Stand-in for the Lync client SDK (Microsoft.Lync.Model), which no registry serves here. The Lync
// client it drives is a host program that can't run here: GetClient answers null, as on a machine
// with no Lync client, and the other types only carry the members that ContactCardDesktop uses.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model
{
    public enum ContactInformationType { Availability }

    public class LyncClient
    {
        public ContactManager ContactManager { get; set; }
        public Conversation.ConversationManager ConversationManager { get; set; }

        public static LyncClient GetClient(bool sideBySide) { return null; }

        public static Extensibility.Automation GetAutomation() { return new Extensibility.Automation(); }
    }

    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message) { }
    }

    public class Contact
    {
        public string Uri { get; set; }

        public object GetContactInformation(ContactInformationType type) { return null; }
    }

    public class ContactManager
    {
        public Group.GroupCollection Groups { get; } = new Group.GroupCollection();

        public Contact GetContactByUri(string uri) { return new Contact { Uri = uri }; }
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    public class Automation { }
}

namespace Microsoft.Lync.Model.Group
{
    public class Group : List<Contact> { }

    public class GroupCollection : List<Group> { }
}

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes { InstantMessage }

    public enum ModalityAction { SendInstantMessage }

    public enum InstantMessageContentType { PlainText }

    public class Modality
    {
        public event EventHandler<ModalityActionAvailabilityChangedEventArgs> ActionAvailabilityChanged;

        /// <summary>
        /// This stub answers false for every action, whereas the Lync SDK reports whether the
        /// modality can take that action at the moment.
        /// </summary>
        public bool CanInvoke(ModalityAction action) { return false; }
    }

    public class ModalityActionAvailabilityChangedEventArgs : EventArgs
    {
        public ModalityAction Action { get; set; }
        public bool IsAvailable { get; set; }
    }

    public class InstantMessageModality : Modality
    {
        public event EventHandler<MessageSentEventArgs> InstantMessageReceived;
        public event EventHandler<IsTypingChangedEventArgs> IsTypingChanged;

        /// <summary>
        /// Always throws in this stub, whereas in the Lync SDK it starts sending the message
        /// asynchronously and EndSendMessage completes it.
        /// </summary>
        public IAsyncResult BeginSendMessage(IDictionary<InstantMessageContentType, string> message, AsyncCallback callback, object state)
        {
            throw new LyncClientException("No Lync client");
        }

        public void EndSendMessage(IAsyncResult asyncResult) { }
    }

    public class MessageSentEventArgs : EventArgs { }

    public class IsTypingChangedEventArgs : EventArgs { }

    public class Participant
    {
        public bool IsSelf { get; set; }
        public Contact Contact { get; set; }
        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public Participant Participant { get; set; }
    }

    public class Conversation
    {
        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;
        public IList<Participant> Participants { get; } = new List<Participant>();
        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        public Participant AddParticipant(Contact contact)
        {
            Participant participant = new Participant { Contact = contact };
            Participants.Add(participant);
            return participant;
        }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public Conversation Conversation { get; set; }
    }

    public class ConversationManager
    {
        public IList<Conversation> Conversations { get; } = new List<Conversation>();

        public Conversation AddConversation()
        {
            Conversation conversation = new Conversation();
            Conversations.Add(conversation);
            return conversation;
        }
    }
}
