<%@ Page Language="C#" Inherits="ZalroRio.ChatFramePage" %>
<html>
<head><title>[[UI_Chat]]</title></head>
<body>
<% if (GuestName == null && !Request.IsAuthenticated) { %>
<form method="get">
<input type="hidden" name="Place" value="<%= Server.HtmlEncode(PlaceName) %>" />
[[UI_GuestName]] <input type="text" name="GuestName" /> <input type="submit" value="[[UI_Enter]]" />
</form>
<% } else { string text = Request.Form["Message"]; if (text != null && text.Trim() != "") SendMessage(text); %>
<form method="post" action="<%= Server.HtmlEncode(UrlQuery) %>">
<input type="text" name="Message" size="60" /> <input type="submit" value="[[UI_Send]]" />
<a href="<%= Server.HtmlEncode(ReloadURL) %>">[[UI_Refresh]]</a>
</form>
<div id="messages"><%= GetMessageHtml() %></div>
<h3><%= Server.HtmlEncode(ChannelTitle) %></h3>
<div id="online"><%= GetOnlineHtml() %></div>
<% } %>
</body>
</html>
