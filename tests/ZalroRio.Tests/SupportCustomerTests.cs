using System;
using System.Net;
using Xunit;

public class SupportCustomerTests
{
	[Fact]
	public void VisitKeepsTheGuestIdAndWaitFindsNoAgent()
	{
		CookieContainer cookies = new CookieContainer();
		Assert.StartsWith("READY:Guest:", SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		string id = cookies.GetCookies(new Uri(Ports.Url(8080, "")))["CCUID"].Value;
		Assert.Equal("READY:" + id, SupportHttp.Send("SupportCustomer.ashx?Type=VISIT", null, cookies));
		Assert.Equal("NOAGENT:", SupportHttp.Send("SupportCustomer.ashx?Type=WAIT&Name=cust", null, cookies));
	}
}
