// Days, hours, minutes and seconds to the page's ?target= time (any Date-parsable text), with an
// optional ?label=.
var target = new Date(Widget.param("target") || "");
document.getElementById("label").textContent = Widget.param("label") || "";
Widget.every(function () {
  var out = document.getElementById("remaining");
  if (isNaN(target.getTime())) {
    out.textContent = "--";
    return;
  }
  var s = Math.max(0, Math.floor((target.getTime() - Date.now()) / 1000));
  var d = Math.floor(s / 86400);
  out.textContent = (d > 0 ? d + "d " : "") + Widget.pad(Math.floor(s / 3600) % 24) + ":" +
    Widget.pad(Math.floor(s / 60) % 60) + ":" + Widget.pad(s % 60);
});
