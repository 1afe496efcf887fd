/*
 * Tests ChatReactionBook. A message must be tracked before it can take reactions. Toggle adds or
 * removes one user's emoji on a message and reports whether it was added and the new count. A
 * per-message cap limits the number of distinct emoji, and tracking more than Capacity messages
 * drops the oldest one.
 */
using Xunit;
using ZalroRio;

public class ReactionTests
{
	[Fact]
	public void ToggleAddsThenRemoves()
	{
		ChatReactionBook book = new ChatReactionBook();
		book.Track("m1", "ann");
		bool added;
		int count;
		Assert.True(book.Toggle("m1", "bob", "+1", out added, out count));
		Assert.True(added);
		Assert.Equal(1, count);
		Assert.True(book.Toggle("m1", "cid", "+1", out added, out count));
		Assert.Equal(2, count);
		// BOB removes bob's reaction, so user names compare case-insensitively, and the count
		// falls from 2 to 1.
		Assert.True(book.Toggle("m1", "BOB", "+1", out added, out count));
		Assert.False(added);
		Assert.Equal(1, count);
		// Only cid's +1 remains. Mine is true because the summary is requested for cid.
		ChatReactionSummary s = Assert.Single(book.Summarise("m1", "cid"));
		Assert.True(s.Mine);
	}

	[Fact]
	public void UnknownMessageIsRefused()
	{
		ChatReactionBook book = new ChatReactionBook();
		bool added;
		int count;
		// An untracked id returns false, with added false and count 0.
		Assert.False(book.Toggle("nope", "bob", "+1", out added, out count));
		Assert.False(added);
		Assert.Equal(0, count);
		Assert.Empty(book.Summarise("nope", "bob"));
	}

	[Fact]
	public void EmojiCapRefusesNewEmojiButAllowsRemoval()
	{
		ChatReactionBook book = new ChatReactionBook();
		book.Track("m1");
		bool added;
		int count;
		for (int i = 0; i < ChatReactionBook.MaxEmojiPerMessage; i++)
			Assert.True(book.Toggle("m1", "bob", "e" + i, out added, out count));
		// Once MaxEmojiPerMessage distinct emoji are on the message, a new one is refused.
		// Removing e0 frees a slot, and the new one is then accepted.
		Assert.False(book.Toggle("m1", "bob", "new", out added, out count));
		Assert.True(book.Toggle("m1", "bob", "e0", out added, out count));
		Assert.False(added);
		Assert.True(book.Toggle("m1", "bob", "new", out added, out count));
	}

	[Fact]
	public void TrackingBeyondCapacityEvictsTheOldest()
	{
		ChatReactionBook book = new ChatReactionBook();
		// Tracks Capacity + 1 messages, m0 to mCapacity. The oldest, m0, is evicted together with
		// its sender, and the newest keeps its sender.
		for (int i = 0; i <= ChatReactionBook.Capacity; i++)
			book.Track("m" + i, "u" + i);
		Assert.False(book.CanReact("m0"));
		Assert.Null(book.SenderOf("m0"));
		Assert.True(book.CanReact("m1"));
		Assert.Equal("u" + ChatReactionBook.Capacity, book.SenderOf("m" + ChatReactionBook.Capacity));
	}
}
