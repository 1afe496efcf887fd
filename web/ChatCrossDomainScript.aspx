<%@ Page Language="C#" Inherits="ZalroRio.ChatCrossDomainScript" ContentType="text/javascript" %>
var ZalroRioCrossDomain = {
	baseurl: <%= HttpUtility.JavaScriptStringEncode(baseurl, true) %>,
	type: <%= HttpUtility.JavaScriptStringEncode(type, true) %>,
	status: <%= HttpUtility.JavaScriptStringEncode(status, true) %>,
	result: <%= HttpUtility.JavaScriptStringEncode(result, true) %>
};
