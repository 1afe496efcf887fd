/*
 * Checks IPChecker.TestIP against address lists made of single addresses, trailing * wildcards,
 * dash ranges, ! negation and |-separated alternatives, and checks that TestIPList refuses
 * malformed lists with an ArgumentException.
 */
using System;
using Xunit;
using ZalroRio;

public class IPCheckerTests
{
	[Theory]
	[InlineData("127.0.0.1", "127.0.0.1", true)]
	[InlineData("127.0.0.1", "127.0.0.11", false)]
	[InlineData("192.168.1.*", "192.168.1.20", true)]
	[InlineData("192.168.1", "192.168.10.2", false)]
	[InlineData("10.0.0.1-10.0.0.10", "10.0.0.10", true)]
	[InlineData("10.0.0.1-10.0.0.10", "10.0.0.11", false)]
	[InlineData("10.0-10.1", "10.1.255.255", true)]
	[InlineData("!10.0.0.1", "10.0.0.2", true)]
	[InlineData("!10.0.0.1", "10.0.0.1", false)]
	[InlineData("1.1.1.1 | 2.2.2.*", "2.2.2.9", true)]
	[InlineData("*", "8.8.8.8", true)]
	[InlineData("", "8.8.8.8", false)]
	public void Matches(string iplist, string ip, bool expected)
	{
		Assert.Equal(expected, IPChecker.TestIP(iplist, ip));
		// The same input is checked twice, so anything the first call keeps must not change the
		// second answer.
		Assert.Equal(expected, IPChecker.TestIP(iplist, ip));
	}

	[Theory]
	[InlineData("1.2.3.256")]
	[InlineData("1.2.a.4")]
	[InlineData("10.0.0.9-10.0.0.1")]
	[InlineData("1.1.1.1-2.2.2.2-3.3.3.3")]
	[InlineData("!")]
	[InlineData("1.!2.3.4")]
	[InlineData("1.*.3.4")]
	public void InvalidListsAreRefused(string iplist)
	{
		Assert.ThrowsAny<ArgumentException>(() => IPChecker.TestIPList(iplist));
	}

	[Fact]
	public void InvalidAddressIsRefused()
	{
		// An address with three parts fails inside TestIP, so any exception type is accepted.
		Assert.ThrowsAny<Exception>(() => IPChecker.TestIP("1.2.3.4", "1.2.3"));
	}
}
