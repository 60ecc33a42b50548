<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Development.aspx.cs" Inherits="VALRELIO.AppFrame.WebSite.Development.Development" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>VALRELIO AppFrame Development</title>
</head>
<body>
    <form id="form1" runat="server">
        <p>User code: <input id="userCode" type="text" /></p>
        <p>Language:
            <select id="language">
                <option value="2052">简体中文</option>
                <option value="1028">繁體中文</option>
                <option value="9">English</option>
            </select>
        </p>
        <p>devConfig: <input id="devConfig" type="text" value="dev" /></p>
        <p><input type="button" value="Login" onclick="login();" /></p>
    </form>
    <script>
        function login() {
            var xhr = new XMLHttpRequest();
            xhr.open("POST", "Development1.ashx", false);
            xhr.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            xhr.send("Function=Login&userCode=" + encodeURIComponent(document.getElementById("userCode").value)
                + "&language=" + document.getElementById("language").value
                + "&devConfig=" + encodeURIComponent(document.getElementById("devConfig").value));
            if (xhr.responseText == "" || xhr.responseText == "IISRESET") {
                window.location.href = "../Index.aspx";
            } else {
                alert(xhr.responseText);
            }
        }
    </script>
</body>
</html>
