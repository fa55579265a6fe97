<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Basic_mnt_04.aspx.cs" Inherits="Modules_Basic_mnt_Basic_mnt_04" %>
<!DOCTYPE html>
<html>
<head><title>02-03-04</title></head>
<body>
<form id="form1" runat="server">
    <div id="Basic_mnt_04" runat="server"></div>
    <div id="divHOSPITAL_ID" runat="server"></div>
    <div id="divGENDER" runat="server"></div>
    <div id="divRACE_ID" runat="server"></div>
    <select id="selectDoctor_ID" runat="server"></select>
    <select id="selectSM_SURGERYID" runat="server"></select>
    <input type="button" id="btnDelete" runat="server" value="Delete" />
</form>
</body>
</html>
