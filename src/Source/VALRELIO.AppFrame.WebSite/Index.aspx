<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Index.aspx.cs" Inherits="VALRELIO.AppFrame.WebSite.Index" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title><%= sDocumentTitle %></title>
</head>
<body>
    <form id="form1" runat="server">
        <h1><%= sDocumentTitle %></h1>
        <p><%= sLoginUserInfo %> <a href="#" onclick="signOut(); return false;"><%= sSignOutHint %></a></p>
        <h2><%= sStandardModuleTitle %></h2>
        <h2><%= sCustomModuleTitle %></h2>
    </form>
    <script>
        function signOut() {
            var xhr = new XMLHttpRequest();
            xhr.open("POST", "Development/Development1.ashx", false);
            xhr.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            xhr.send("Function=Logout");
            window.location.href = "Development/Development.aspx";
        }
    </script>
</body>
</html>
