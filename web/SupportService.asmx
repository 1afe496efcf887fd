<%@ WebService Language="C#" Class="ZalroRio.SupportService" %>
