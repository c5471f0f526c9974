<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ManagePreferences.aspx.cs" Inherits="BELLEVO.CRM.ConsentForm.ManagePreferences" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Manage your communication preferences</title>
    <script type="text/javascript">
        // A venue's switches are chkb_<venue>_<channel>; its "Subscribe Me!" switch is chkb_<venue>_All.
        function channelSwitches(prefix) {
            return Array.prototype.filter.call(document.querySelectorAll('input[id^="' + prefix + '"]'), function (box) {
                return box.id !== prefix + 'All';
            });
        }

        function changeAll(id, checked) {
            channelSwitches(id.substring(0, id.length - 3)).forEach(function (box) { box.checked = checked; });
        }

        function checkIfAllNo(id) {
            var prefix = id.substring(0, id.lastIndexOf('_') + 1);
            if (!channelSwitches(prefix).some(function (box) { return box.checked; })) {
                document.getElementById(prefix + 'All').checked = false;
            }
        }

        // Venues listed in hdnProperties are saved; a ticked new venue joins them and shows its row.
        function showHidePark(id, checked) {
            var hdnProperties = document.getElementById('hdnProperties');
            var ids = hdnProperties.value.split('|').filter(function (p) { return p !== '' && p !== id; });
            if (checked) {
                ids.push(id);
            }
            hdnProperties.value = ids.join('|');
            document.getElementById('row_' + id).style.display = checked ? '' : 'none';
        }

        function unsubscribeAll() {
            document.querySelectorAll('input[id^="chkb_"]').forEach(function (box) { box.checked = false; });
            document.getElementById('hdnUnsubscribeAll').value = '1';
            document.getElementById('form1').submit();
        }

        document.addEventListener('DOMContentLoaded', function () {
            var hdnProperties = document.getElementById('hdnProperties');
            if (hdnProperties) {
                var ids = hdnProperties.value.split('|');
                document.querySelectorAll('div[id^="row_"]').forEach(function (row) {
                    if (ids.indexOf(row.id.substring(4)) < 0) {
                        row.style.display = 'none';
                    }
                });
            }
        });
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="pnlExistingCPs" runat="server"></asp:Panel>
    </form>
</body>
</html>
