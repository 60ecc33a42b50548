<%@ WebHandler Language="C#" CodeBehind="Development1.ashx.cs" Class="VALRELIO.AppFrame.WebSite.Development.Development1" %>
