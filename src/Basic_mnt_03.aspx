<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Basic_mnt_03.aspx.cs" Inherits="Modules_Basic_mnt_Basic_mnt_03" %>
<!DOCTYPE html>
<html>
<head><title>02-03-03</title></head>
<body>
<form id="form1" runat="server">
    <div id="Basic_mnt_03" runat="server"></div>
    <div id="qrySGY_HOSPITALID" runat="server"></div>
    <div id="divSGY_HOSPITALID" runat="server"></div>
    <div id="dialogSurgeryItem" runat="server"></div>
</form>
</body>
</html>
