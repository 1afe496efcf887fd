/*
 * Tests that Deserialize(Serialize(v)) gives back a value equal to v. The inputs are scalars,
 * strings containing punctuation, typed arrays, jagged arrays, nested object arrays and null. An
 * unsupported type, at the top or nested inside an object array, is rejected with
 * ArgumentException, and so is an array that contains itself.
 */
using System;
using Xunit;
using ZalroRio;

public class SerializeTests
{
	static object RoundTrip(object v)
	{
		return ChatSerialize.Deserialize(ChatSerialize.Serialize(v));
	}

	[Fact]
	public void ScalarsRoundTrip()
	{
		// The values include type extremes and values whose text form can lose precision: NaN and
		// the infinities, 0.1 + 0.2 and 1f / 3f, which need every digit kept, and a DateTime with
		// sub-second ticks.
		object[] values = {
			Guid.NewGuid(), (byte)200, (sbyte)-5, 'x', (short)-300, -42, -5000000000L, 1.5f, -2.25,
			double.NaN, double.NegativeInfinity, double.PositiveInfinity, (ushort)65000, 4000000000u,
			ulong.MaxValue, 12.345m, true, false, new DateTime(2020, 1, 2, 3, 4, 5),
			new DateTime(637134650451234567L), TimeSpan.FromMinutes(-90), 0.1 + 0.2, 1f / 3f
		};
		// The values are boxed, so Equal holds only if the runtime type also comes back unchanged;
		// for example, (byte)200 returned as an int would fail.
		foreach (object v in values)
			Assert.Equal(v, RoundTrip(v));
	}

	[Fact]
	public void StringsKeepSeparatorCharacters()
	{
		// The string contains = ; - , and !, and each must survive the round trip unchanged.
		string s = "a=b;c-d,e!f";
		Assert.Equal(s, RoundTrip(s));
		Assert.Equal("", RoundTrip(""));
		Assert.Equal(new string[] { s, null, "" }, RoundTrip(new string[] { s, null, "" }));
	}

	[Fact]
	public void NullRoundTrips()
	{
		// Null serializes to null rather than to some text, and null deserializes to null.
		Assert.Null(ChatSerialize.Serialize(null));
		Assert.Null(ChatSerialize.Deserialize(null));
	}

	[Fact]
	public void TypedArraysRoundTrip()
	{
		Assert.Equal(new int[] { 1, -2, 3 }, RoundTrip(new int[] { 1, -2, 3 }));
		Assert.Equal(new bool[] { true, false }, RoundTrip(new bool[] { true, false }));
		Assert.Equal(new byte[] { 0, 59, 255 }, RoundTrip(new byte[] { 0, 59, 255 }));
		Assert.Equal(new int[0], RoundTrip(new int[0]));
	}

	[Fact]
	public void JaggedArrayWithNullInnerArrayRoundTrips()
	{
		int[][] v = { new int[] { 1 }, null, new int[] { 2, 3 } };
		Assert.Equal(v, RoundTrip(v));
	}

	[Fact]
	public void ObjectArraysRoundTripNested()
	{
		object[] v = { "x-y;", null, 7, new object[] { "in", new long[] { 5L } }, new object[0] };
		Assert.Equal(v, RoundTrip(v));
	}

	[Fact]
	public void UnsupportedTypeIsRejected()
	{
		Assert.False(ChatSerialize.SupportType(typeof(Uri)));
		Assert.Throws<ArgumentException>(() => ChatSerialize.Serialize(new Uri("http://x/")));
		// An unsupported element nested inside an object array is rejected too.
		Assert.Throws<ArgumentException>(() => ChatSerialize.Serialize(new object[] { 1, new object() }));
	}

	[Fact]
	public void ObjectArrayContainingItselfIsRejected()
	{
		object[] v = new object[1];
		v[0] = v;
		// An array that contains itself is rejected with ArgumentException instead of being
		// serialized.
		Assert.Throws<ArgumentException>(() => ChatSerialize.Serialize(v));
	}
}
