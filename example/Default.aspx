<%@ Page Language="C#" Inherits="Example.DefaultPage" %>
<%@ Register TagPrefix="ex" Namespace="Example" Assembly="Example" %>
<%@ Register TagPrefix="wp" Namespace="Skupine_Web_Part.SkupineWP" Assembly="SkupineWP" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Users and groups</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:LinkButton ID="EditButton" runat="server" Text="Edit Web Part" OnClick="Edit_Click" />
        <ex:HostZone ID="ToolPane" runat="server" Visible="false">
            <asp:Button ID="OkButton" runat="server" Text="OK" OnClick="Ok_Click" />
        </ex:HostZone>
        <ex:HostZone ID="WebPartZone" runat="server">
            <wp:SkupineWP ID="SkupineWP1" runat="server" Opcije="Display site users" LdapQuery="localhost:3890" />
        </ex:HostZone>
    </form>
</body>
</html>
