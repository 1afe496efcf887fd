using System;
using System.Collections.Generic;

namespace ZalroRio {
    // In-memory store of message reactions.
    // No database, no server round-trips.
    //
    // A book is bounded: it keeps reactions only for the chat's most recent
    // messages (Capacity). Older messages fall off and their reaction maps with
    // them. Because that forgetting is silent, a client that still shows a
    // scrolled-off message can tap it; Toggle then finds nothing and the client
    // must resync the receipt with an empty set. Toggle reporting whether the
    // message was known is what lets it do so.
    //
    // The book additionally remembers, for the capacity-bounded ring, which
    // messages are current and who sent them.
    public sealed class ChatReactionBook {
        // Count of distinct messages kept.
        public const int Capacity = 500;

        // Upper bound on distinct emoji recorded for one message. Bounds memory and the
        // fan-out cost of rebroadcasting a receipt to every connection.
        public const int MaxEmojiPerMessage = 24;

        // Remember a current message so it can be reacted to. Called with one
        // argument the sender is unknown and SenderOf returns null for it.
        public void Track(string messageId) {
            Track(messageId, null);
        }

        // Remember a message together with its sender. If the sender is null the
        // message is current but its sender is not known.
        public void Track(string messageId, string senderId) {
            if (string.IsNullOrEmpty(messageId)) return;
            lock (sync) {
                // An id already in the ring keeps its original place, so re-tracking never makes
                // an old message younger or resets its reactions.
                if (messages.ContainsKey(messageId)) return; // already tracked; keep order
                // Emoji keys compare ordinally, so two strings differing only in case or
                // normalisation count as separate emoji.
                messages[messageId] = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
                // A null sender leaves no entry, which is how SenderOf tells "unknown sender"
                // apart from a recorded one.
                if (senderId != null) senders[messageId] = senderId;
                order.Enqueue(messageId);
                // Eviction is oldest-first: with Capacity 500, the 501st tracked id drops the
                // first one and its sender and reaction map.
                while (order.Count > Capacity) {
                    string evicted = order.Dequeue();
                    // A forgotten id tracked again stands later in the queue too: its stale entry frees only the slot.
                    if (order.Contains(evicted)) continue;
                    messages.Remove(evicted);
                    senders.Remove(evicted);
                }
            }
        }

        // The user who posted a tracked message, or null when the message is unknown
        // or its sender was not recorded.
        public string SenderOf(string messageId) {
            if (string.IsNullOrEmpty(messageId)) return null;
            lock (sync) {
                string sender;
                // Returns null both for untracked ids and for ids tracked without a sender;
                // callers cannot tell these apart.
                return senders.TryGetValue(messageId, out sender) ? sender : null;
            }
        }

        // Forget what was remembered about one message's sender and reactions, leaving
        // the message id in the ring order. Called when a message is deleted or edited
        // away so a stale sender or stale reaction map cannot linger.
        public void Forget(string messageId) {
            if (string.IsNullOrEmpty(messageId)) return;
            lock (sync) {
                // The id stays in the order queue, so it still uses a ring slot until it is
                // dequeued. Afterwards CanReact and Toggle treat it as unknown.
                messages.Remove(messageId);
                senders.Remove(messageId);
            }
        }

        // True only when a message is a current tracked message.
        public bool IsPublicAndRecent(string messageId) {
            // Tracking is the only test; this has the same meaning as CanReact.
            return CanReact(messageId);
        }

        // True when reactions may be added to a message: it is tracked.
        public bool CanReact(string messageId) {
            if (string.IsNullOrEmpty(messageId)) return false;
            lock (sync) return messages.ContainsKey(messageId);
        }

        // Add the user's reaction if absent, remove it if present.
        // Returns true if the message is known and the operation was applied,
        // false if the message id is unknown, a parameter is invalid or the
        // message already holds MaxEmojiPerMessage distinct emoji.
        // 'added' reports whether the user's reaction is now present (true =
        // added). 'count' is the number of distinct users which have reacted to
        // the message with that emoji after the operation.
        public bool Toggle(string messageId, string userId, string emoji, out bool added, out int count) {
            added = false;
            count = 0;
            // Invalid arguments return false in the same way as an unknown message, with added
            // false and count 0.
            if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(emoji))
                return false;

            lock (sync) {
                Dictionary<string, Dictionary<string, bool>> byEmoji;
                if (!messages.TryGetValue(messageId, out byEmoji)) return false;

                Dictionary<string, bool> users;
                if (!byEmoji.TryGetValue(emoji, out users)) {
                    // The cap applies only to new emoji. Toggling an emoji that already exists
                    // still works when the message holds 24 emoji, so users can always remove
                    // their reactions.
                    if (byEmoji.Count >= MaxEmojiPerMessage) return false; // cap for this message
                    // User ids match case-insensitively, so "Ann" and "ann" are one reactor for an
                    // emoji.
                    users = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    byEmoji[emoji] = users;
                }
                if (users.ContainsKey(userId)) {
                    users.Remove(userId);
                    added = false;
                    // Emptied emoji are removed so they free a slot under the cap and never show
                    // up in a summary with count 0.
                    if (users.Count == 0) byEmoji.Remove(emoji);
                }
                else {
                    users[userId] = true;
                    added = true;
                }
                // Example: two users have reacted and a third adds, giving added true and count 3.
                // If the third then toggles again, the result is added false and count 2.
                count = users.Count;
                return true;
            }
        }

        // Build a summary of reactions on a message for a specific viewer.
        // Mine is true when viewerUserId has reacted with that emoji.
        // Empty array when messageId is unknown or has no reactions.
        public ChatReactionSummary[] Summarise(string messageId, string viewerUserId) {
            lock (sync) {
                Dictionary<string, Dictionary<string, bool>> byEmoji;
                // The check sits inside the lock only so the read is consistent with writers. Null
                // and empty ids give the same empty result as unknown ones.
                if (string.IsNullOrEmpty(messageId) || !messages.TryGetValue(messageId, out byEmoji))
                    return new ChatReactionSummary[0];

                var result = new List<ChatReactionSummary>(byEmoji.Count);
                // Order follows dictionary enumeration, which is not guaranteed to be insertion or
                // popularity order.
                foreach (var kv in byEmoji) {
                    var s = new ChatReactionSummary();
                    s.Emoji = kv.Key;
                    s.Count = kv.Value.Count;
                    // A null viewer never matches, so anonymous viewers see Mine false everywhere.
                    s.Mine = viewerUserId != null && kv.Value.ContainsKey(viewerUserId);
                    result.Add(s);
                }
                return result.ToArray();
            }
        }

        // Restore one persisted reaction into the book. Called at startup.
        // Unlike Toggle, this works even for messages not tracked yet; it creates
        // the message entry if needed and adds it to the capacity ring. If the
        // message is already known it just adds the user idempotently.
        public void Restore(string messageId, string userId, string emoji) {
            if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(emoji))
                return;
            lock (sync) {
                Dictionary<string, Dictionary<string, bool>> byEmoji;
                // Restored messages join the ring with no sender. Restoring more than Capacity
                // messages evicts the earliest restored ones.
                if (!messages.TryGetValue(messageId, out byEmoji)) {
                    byEmoji = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
                    messages[messageId] = byEmoji;
                    order.Enqueue(messageId);
                    while (order.Count > Capacity) {
                        string evicted = order.Dequeue();
                        messages.Remove(evicted);
                        senders.Remove(evicted);
                    }
                }
                Dictionary<string, bool> users;
                if (!byEmoji.TryGetValue(emoji, out users)) {
                    // A persisted reaction beyond the cap is dropped silently, which keeps
                    // restored state within the same limits as live state.
                    if (byEmoji.Count >= MaxEmojiPerMessage) return; // same cap as live writes
                    users = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    byEmoji[emoji] = users;
                }
                // Setting rather than toggling makes a repeated row harmless.
                users[userId] = true;
            }
        }

        // The acceptance rule for a reaction emoji: not empty, at most 16
        // characters, and no control or whitespace characters.
        public static bool IsAcceptableEmoji(string emoji) {
            // Length counts UTF-16 code units, so an emoji made of surrogate pairs or joiner
            // sequences uses up to 2 or more per visible symbol.
            if (string.IsNullOrEmpty(emoji) || emoji.Length > 16)
                return false;
            foreach (char c in emoji)
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                    return false;
            return true;
        }

        readonly object sync = new object();
        /// <summary>
        /// Holds ids in first-tracked order. It is the only thing that decides eviction.
        /// </summary>
        readonly Queue<string> order = new Queue<string>();
        // Sender of each tracked message, keyed by message id.
        readonly Dictionary<string, string> senders =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // messageId -> ( emoji -> ( userId -> present ) )
        readonly Dictionary<string, Dictionary<string, Dictionary<string, bool>>> messages =
            new Dictionary<string, Dictionary<string, Dictionary<string, bool>>>(StringComparer.Ordinal);
    }

    // One emoji's reactions on a message as seen by one viewer.
    public sealed class ChatReactionSummary {
        public string Emoji;
        public int Count;
        public bool Mine;
    }
}
