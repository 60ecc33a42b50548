<%@ Application Language="C#" %>
<script runat="server">
    void Application_Start(object sender, EventArgs e)
    {
        VALRELIO.Runtime.Core.RuntimeManager.Start();
    }
</script>
