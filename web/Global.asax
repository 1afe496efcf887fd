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

	// Mono's Page wraps an HttpException in HttpUnhandledException (500); .NET keeps its status.
	void Application_Error(object sender, EventArgs e)
	{
		Exception error = Server.GetLastError();
		if (error is HttpUnhandledException && error.InnerException is HttpException)
		{
			Context.ClearError();
			Context.AddError(error.InnerException);
		}
	}
</script>
