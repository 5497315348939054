<%@ Page Language="C#" AutoEventWireup="true" Inherits="ESRI.ArcGIS.Mapping.SharePoint.Layouts.ESRI.ArcGIS.Mapping.SharePoint.pages.ConfigureApplication, ESRI.ArcGIS.Mapping.SharePoint" DynamicMasterPageFile="~masterurl/default.master" %>

<asp:Content ID="PageTitle" ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
    <asp:Literal ID="ltPageTitle" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_AppConfiguration%>" />
</asp:Content>
<asp:Content ID="PageTitleInTitleArea" ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
    <asp:Literal ID="ltPageTitleInTitleArea" runat="server" Text="<%$Resources:ESRI.ArcGIS.Mapping.SharePoint.Resources,PageTitle_AppConfiguration%>" />
</asp:Content>
<asp:Content ID="Main" ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <asp:HiddenField ID="hdnAllowSignInOverHttpProxy" runat="server" />
    <h3>Encryption key</h3>
    <p>The key is set: <span id="keySet"></span></p>
    <p><label for="oldPassPhrase">Old passphrase</label> <input type="password" id="oldPassPhrase" /></p>
    <p><label for="passPhrase">New passphrase</label> <input type="password" id="passPhrase" /></p>
    <p><button type="button" id="setEncryptionKey">Set the key</button></p>
    <h3>Credentials</h3>
    <p>Portal: <span id="portalUrl"></span>; user: <span id="userName"></span>; app id: <span id="appId"></span>; guests signed in automatically: <span id="autoSignGuestValue"></span>; Secure Store target applications can be managed: <span id="canManage"></span></p>
    <p><label for="UserName">User name</label> <input type="text" id="UserName" />
       <label for="Password">Password</label> <input type="password" id="Password" />
       <button type="button" id="setUserCredentials">Save the user</button></p>
    <p><label for="client_id">App id</label> <input type="text" id="client_id" />
       <label for="client_secret">App secret</label> <input type="password" id="client_secret" />
       <label for="owner">Owner</label> <input type="text" id="owner" />
       <label><input type="checkbox" id="noSecret" /> no secret</label>
       <label><input type="checkbox" id="autoSignGuest" /> sign guests in automatically</label>
       <button type="button" id="setAppCredentials">Save the app</button></p>
    <p><button type="button" id="deleteCredentials">Delete the credentials</button>
       <label><input type="checkbox" id="autoSignIn" /> sign guests in automatically</label>
       <button type="button" id="setAutoSignIn">Save</button></p>
    <p><label for="targetApplication">Secure Store target application</label> <input type="text" id="targetApplication" />
       <button type="button" id="checkTargetApplication">Check</button></p>
    <p id="result"></p>
    <script type="text/javascript">
        // Calls the page's methods as ASP.NET page methods are called: a POST of the arguments as
        // JSON to ConfigureApplication.aspx/Method, with the page's form digest; the answer is in .d.
        (function () {
            function $(id) { return document.getElementById(id); }
            function call(method, args) {
                var digest = $('__REQUESTDIGEST');
                return fetch(location.pathname + '/' + method, {
                    method: 'POST',
                    credentials: 'same-origin',
                    headers: { 'Content-Type': 'application/json; charset=utf-8', 'X-RequestDigest': digest ? digest.value : '' },
                    body: JSON.stringify(args || {})
                }).then(function (response) {
                    return response.json().then(function (answer) {
                        if (!response.ok)
                            throw new Error(answer && answer.Message ? answer.Message : response.statusText);
                        return answer.d;
                    });
                }).catch(function (e) { $('result').textContent = e.message; throw e; });
            }
            function show(answer) {
                $('result').textContent = typeof answer == 'string' ? answer : JSON.stringify(answer);
                refresh();
            }
            function refresh() {
                call('IsEncryptionKeySet').then(function (set) { $('keySet').textContent = set; });
                call('CanManage').then(function (can) { $('canManage').textContent = can; });
                call('GetCredentials').then(function (c) {
                    if (typeof c == 'string')
                        return $('result').textContent = c;
                    $('portalUrl').textContent = c.portalUrl || '';
                    $('userName').textContent = c.userName || '';
                    $('appId').textContent = c.appId || '';
                    $('autoSignGuestValue').textContent = c.autoSignGuest;
                    $('autoSignIn').checked = c.autoSignGuest;
                    if (c.errorMessage)
                        $('result').textContent = c.errorMessage;
                });
            }
            $('setEncryptionKey').onclick = function () {
                var key = { passPhrase: $('passPhrase').value };
                if ($('oldPassPhrase').value)
                    key.oldPassPhrase = $('oldPassPhrase').value;
                call('SetEncryptionKey', { value: encodeURIComponent(JSON.stringify(key)) }).then(show);
            };
            $('setUserCredentials').onclick = function () {
                call('SetCredentials', { value: JSON.stringify({ UserName: $('UserName').value, Password: $('Password').value }) }).then(show);
            };
            $('setAppCredentials').onclick = function () {
                call('SetCredentials', { value: JSON.stringify({ client_id: $('client_id').value, client_secret: $('client_secret').value, owner: $('owner').value, noSecret: $('noSecret').checked, autoSignGuest: $('autoSignGuest').checked }) }).then(show);
            };
            $('deleteCredentials').onclick = function () { call('DeleteCredentials').then(show); };
            $('setAutoSignIn').onclick = function () { call('SetAutoSignIn', { value: $('autoSignIn').checked }).then(show); };
            $('checkTargetApplication').onclick = function () {
                call('CheckTargetApplication', { tagetApplicationId: $('targetApplication').value }).then(show);
            };
            refresh();
        })();
    </script>
</asp:Content>
