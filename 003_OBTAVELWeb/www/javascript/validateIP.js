// The address checks that the pages' validate() calls before a form is sent (Discovery,
// PrinterForm): each alerts its message, puts the focus on the field and returns false.

// validateIP(field, name, invalid message, blank message, not-a-number message, required):
// a dotted IPv4 address, four numbers 0-255; blank only when not required.
function validateIP(field, name, sInvalid, sBlank, sNotNumber, bRequired) {
    if (!field) return true;
    var s = field.value.replace(/^\s+|\s+$/g, "");
    var msg = null;
    if (s == "") {
        if (bRequired) msg = sBlank;
    } else {
        var parts = s.split(".");
        if (parts.length != 4) msg = sInvalid;
        for (var i = 0; msg == null && i < 4; i++) {
            if (!/^\d{1,3}$/.test(parts[i])) msg = sNotNumber;
            else if (parseInt(parts[i], 10) > 255) msg = sInvalid;
        }
    }
    if (msg == null) return true;
    alert(msg);
    field.focus();
    return false;
}

// validateSegment(field, name, all message, invalid message): an IPX network segment, one to
// eight hexadecimal digits.
function validateSegment(field, name, sAll, sInvalid) {
    if (!field) return true;
    if (/^\s*[0-9A-Fa-f]{1,8}\s*$/.test(field.value)) return true;
    alert(sInvalid);
    field.focus();
    return false;
}
