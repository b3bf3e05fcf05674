// Plain stand-in for the web menu control's client script (an outside component, not rebuilt):
// the header's menu that PageBase writes (a top table of items with igChildId, each opening a
// hidden table of rows with igUrl) opens under the item the mouse is over, highlights a row with
// its igHov class, goes to the row's igUrl on a click, and closes when the mouse leaves it.
var igmenu_open = null, igmenu_timer = null;

function igmenu_initMenu(name) { }

function igmenu_selectStart() { return false; }

function igmenu_item(evt, attr) {
    for (var e = evt.target || evt.srcElement; e && e.getAttribute; e = e.parentNode)
        if (e.getAttribute(attr) != null) return e;
    return null;
}

function igmenu_close() {
    if (igmenu_open) { igmenu_open.style.visibility = 'hidden'; igmenu_open.style.display = 'none'; }
    igmenu_open = null;
}

function igmenu_mouseover(table, evt) {
    clearTimeout(igmenu_timer);
    var top = igmenu_item(evt, 'igChildId');
    if (top) {
        var child = document.getElementById(top.getAttribute('igChildId'));
        if (child != igmenu_open) igmenu_close();
        if (child) {
            var r = top.getBoundingClientRect();
            child.style.left = (r.left + window.pageXOffset) + 'px';
            child.style.top = (r.bottom + window.pageYOffset) + 'px';
            child.style.display = ''; child.style.visibility = 'visible';
            igmenu_open = child;
        }
    }
    var row = igmenu_item(evt, 'igUrl');
    if (row && row.getAttribute('igHov')) row.className = row.getAttribute('igHov');
}

function igmenu_mouseout(table, evt) {
    var row = igmenu_item(evt, 'igUrl');
    if (row) row.className = '';
    igmenu_timer = setTimeout(igmenu_close, 300);
}

function igmenu_mousedown(table, evt) { }

function igmenu_mouseup(table, evt) {
    var row = igmenu_item(evt, 'igUrl');
    if (row && row.getAttribute('igUrl')) window.location.href = row.getAttribute('igUrl');
}
