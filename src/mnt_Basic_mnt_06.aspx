<%@ Page Language="C#" AutoEventWireup="true" CodeFile="mnt_Basic_mnt_06.aspx.cs" Inherits="Modules_Basic_mnt_Basic_mnt_06" %>
<!DOCTYPE html>
<html>
<head><title>02-03-06</title></head>
<body>
<form id="form1" runat="server">
    <div id="Basic_mnt_06" runat="server"></div>
    <div id="qryCP_SURGERYGROUP" runat="server"></div>
    <input type="text" id="txtCP_SURGERYGROUP" runat="server" />
    <input type="text" id="txtCP_TABLENAME" runat="server" />
    <input type="text" id="txtCP_COLUMNNAME" runat="server" />
</form>
</body>
</html>
