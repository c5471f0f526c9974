<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Error.aspx.cs" Inherits="BELLEVO.CRM.ConsentForm.Error" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Error</title></head>
<body>
    <form id="form1" runat="server">
        <p>Sorry, your communication preferences could not be saved. Please try again later.</p>
    </form>
</body>
</html>
