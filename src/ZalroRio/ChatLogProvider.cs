namespace ZalroRio {
    public class ChatLogEntry {
        public ChatPlace Place;
        public ChatIdentity Sender;
        public ChatIdentity Target;
        /// <summary>
        /// Whisper entries carry a Target. Public entries may leave it unset.
        /// </summary>
        public bool Whisper;
        public string Text;
        public string Html;
        public string MessageId;
        /// <summary>
        /// MessageId and ParentMessageId are the same ids used by reactions, edits and retractions.
        /// </summary>
        public string ParentMessageId;
    }

    // A provider which is offered chat messages so the host can put them
    // somewhere durable. Whispers are marked with Whisper = true so the host
    // can keep private and public history separate.
    public interface IChatMessageLogProvider {
        void LogMessage(ChatLogEntry entry);
    }
}
