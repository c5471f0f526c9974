<%@ Application Inherits="BELLEVO.CRM.ConsentForm.Global" Language="C#" %>
