<%@ Page Language="C#" AutoEventWireup="true" Inherits="API_login" %>
<!DOCTYPE html>
<html>
<head><title>login</title></head>
<body>
<div id="postconet" runat="server"></div>
</body>
</html>
