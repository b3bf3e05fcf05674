<%@ Page Language="C#" Inherits="OBTAVEL.Web.PViews" %>
<%-- by hand (build/gen-markup.py keeps it): the client script that moves fields between the two lists
     and orders them, and the SelKeys field that PViews.SaveKeys saves from (the selected keys in
     order, comma-separated); the lists' choices are cleared before a post, as the page only reads SelKeys --%>
<script type="text/javascript">
function pvMove(from, to) {
  var a = document.getElementById(from), b = document.getElementById(to);
  for (var i = 0; i < a.options.length; ) {
    if (a.options[i].selected) { var o = a.options[i]; a.remove(i); b.appendChild(o); } else i++;
  }
}
function pvShift(step) {
  var s = document.getElementById('SelPro'), n = s.options.length;
  for (var k = 0; k < n; k++) {
    var i = step < 0 ? k : n - 1 - k, j = i + step;
    if (s.options[i].selected && j >= 0 && j < n && !s.options[j].selected)
      s.insertBefore(s.options[step < 0 ? i : j], s.options[step < 0 ? j : i]);
  }
}
function pvClear() {
  var l = ['AllPro', 'SelPro'];
  for (var k = 0; k < l.length; k++) { var s = document.getElementById(l[k]); s.selectedIndex = -1; }
  return true;
}
function pvSave() {
  var s = document.getElementById('SelPro'), keys = [];
  for (var i = 0; i < s.options.length; i++) keys.push(s.options[i].value);
  document.getElementById('SelKeys').value = keys.join(',');
  pvClear();
  document.getElementById('pgform').submit();
}
</script>
<form id="pgform" runat="server" onsubmit="return pvClear();">
<asp:Literal ID="lnkPrinter" runat="server" /><br />
<asp:Literal ID="literalEdit" runat="server" />
<p><select id="selTemplate" runat="server"></select>
<asp:Button ID="btnLoadTemplate" runat="server" Text="Load" /></p>
<input type="hidden" id="SelKeys" name="SelKeys" value="" />
<table><tr valign="top">
<td><asp:Label ID="lblAllProperties" runat="server" /><br /><select id="AllPro" runat="server" multiple="true"></select></td>
<td><br /><input type="button" id="btnAdd" runat="server" onclick="pvMove('AllPro', 'SelPro');" /><br />
<input type="button" id="btnRemove" runat="server" onclick="pvMove('SelPro', 'AllPro');" /></td>
<td><asp:Label ID="lblSelectedProperties" runat="server" /><br /><select id="SelPro" runat="server" multiple="true"></select></td>
<td><br /><input type="button" id="btnUp" runat="server" onclick="pvShift(-1);" /><br />
<input type="button" id="btnDown" runat="server" onclick="pvShift(1);" /><br />
<input type="button" id="btnSave" runat="server" onclick="pvSave();" /></td>
</tr></table>
</form>
