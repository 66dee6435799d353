// The local time and date, refreshed every second.
Widget.every(function () {
  var now = new Date();
  document.getElementById("time").textContent = Widget.pad(now.getHours()) + ":" + Widget.pad(now.getMinutes());
  document.getElementById("date").textContent = now.toLocaleDateString(undefined,
    { weekday: "long", day: "numeric", month: "long" });
});
