<%@ Page Language="C#" Inherits="ZalroRio.ChatAdminPage" %>
<html>
<head><title>[[UI_AdminConsole]]</title></head>
<body>
<h1>[[UI_AdminConsole]]</h1>
<p>[[UI_AdminWelcome]] <%= Server.HtmlEncode(User.Identity.Name) %></p>
</body>
</html>
