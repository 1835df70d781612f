<%@ Page Language="C#" %>
<%@ Register TagPrefix="cc" Namespace="Controls" Assembly="Controls" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>DropDownCalendar</title></head>
<body>
<form runat="server">
  <cc:DropDownCalendar ID="calendar" runat="server" Width="200px" />
  <input type="submit" value="提交" />
  <p>Value: <span id="value"><%= IsPostBack ? calendar.Value.ToString("yyyy-MM-dd") : "" %></span></p>
</form>
</body>
</html>
