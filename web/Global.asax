<%@ Application Language="C#" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		ZalroRio.ChatSystem.Start(new ZalroRio.AppSystem());
	}

	void Application_End(object sender, EventArgs e)
	{
		ZalroRio.ChatSystem.Stop();
	}
</script>
