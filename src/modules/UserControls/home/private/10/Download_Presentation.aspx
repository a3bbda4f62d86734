<%@ Page Language="C#" Inherits="modules_UserControls_home_private_10_Download_Presentation" %>
<!DOCTYPE html>
<html>
<head><title>Download Presentation</title></head>
<body></body>
</html>
