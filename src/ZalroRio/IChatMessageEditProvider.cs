namespace ZalroRio {
    // An optional persistence layer for retractions and edits of chat messages.
    // A small interface the chat engine calls and the host implements with its
    // own storage.
    //
    // RetractMessage marks a message as removed, together with who retracted it.
    // EditMessage records the message id together with its new plain text and its
    // new HTML.
    public interface IChatMessageEditProvider {
        /// <summary>
        /// byUserId records who retracted, which need not be the sender.
        /// </summary>
        void RetractMessage(string messageId, string byUserId);
        /// <summary>
        /// Both forms of the new content are passed, so the host never has to derive HTML from
        /// text.
        /// </summary>
        void EditMessage(string messageId, string byUserId, string newText, string newHtml);
    }
}
