<%@ Page Language="C#" Inherits="ZalroRio.DialogSendFile" %>
<html>
<head><title>[[UI_SendFile]]</title></head>
<body>
<form runat="server" enctype="multipart/form-data">
<input type="file" id="input_file" runat="server" />
<asp:Button id="btnUpload" runat="server" Text="[[UI_Send]]" />
<p><asp:Label id="result" runat="server" /></p>
</form>
</body>
</html>
