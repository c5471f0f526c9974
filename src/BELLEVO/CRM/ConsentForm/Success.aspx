<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Success.aspx.cs" Inherits="BELLEVO.CRM.ConsentForm.Success" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Preferences saved</title></head>
<body>
    <form id="form1" runat="server">
        <asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.png" />
        <p>Thank you! Your communication preferences have been saved.</p>
    </form>
</body>
</html>
