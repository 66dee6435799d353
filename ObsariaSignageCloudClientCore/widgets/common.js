// Shared by the bundled widgets: query parameters, zero padding and a once-a-second tick.
var Widget = {
  param: function (name) {
    return new URLSearchParams(window.location.search).get(name);
  },
  pad: function (n) {
    return (n < 10 ? "0" : "") + n;
  },
  every: function (fn) {
    fn();
    setInterval(fn, 1000);
  }
};
