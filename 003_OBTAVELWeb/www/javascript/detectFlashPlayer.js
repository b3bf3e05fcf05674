// Sets FlashMode, which ShowDemo's page tests before it shows the demo movie (docs/Printers.swf):
// true when the browser has a Flash player (a plug-in for application/x-shockwave-flash).
var FlashMode = false;
if (navigator.mimeTypes && navigator.mimeTypes["application/x-shockwave-flash"] &&
    navigator.mimeTypes["application/x-shockwave-flash"].enabledPlugin)
    FlashMode = true;
