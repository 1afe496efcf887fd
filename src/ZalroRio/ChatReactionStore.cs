namespace ZalroRio {
    // One reaction as the provider returns it: who, which message, which emoji.
    public class ChatReactionRow {
        /// <summary>
        /// Rows keep whatever case the provider stored. The book matches users ignoring case and
        /// emoji exactly.
        /// </summary>
        public string MessageId;
        public string UserId;
        public string UserName;
        public string Emoji;
    }

    // An optional persistence layer which carries reactions across a server
    // restart. Without one the store (ChatReactionBook) is purely in-memory.
    //
    // SetReaction receives the effective state after toggle: added=true means
    // the reaction is present (user just added it), false means absent (user
    // just removed it).
    //
    // GetReactions takes the message ids to retrieve reactions for and returns
    // one row per (messageId, userId, emoji) triple which is stored.
    public interface IChatReactionProvider {
        /// <summary>
        /// added is the state after the toggle, not the action taken, so replaying the last call
        /// for a triple gives the stored state.
        /// </summary>
        void SetReaction(string messageId, string userId, string userName, string emoji, bool added);
        /// <summary>
        /// Only requested ids are returned. Rows for messages outside the book's ring are still
        /// accepted by Restore.
        /// </summary>
        ChatReactionRow[] GetReactions(string[] messageIds);
    }
}
