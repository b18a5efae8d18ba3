// Runs in <head>, before the body is drawn. The server writes data-theme only for a stored
// "light" or "dark"; for "auto" the system's preference is set here, so the page never flashes
// the wrong colours and the stylesheet needs one rule per theme.
(function () {
  var root = document.documentElement;
  if (root.hasAttribute("data-theme")) return;
  var dark = window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)");
  var apply = function () { root.setAttribute("data-theme", dark && dark.matches ? "dark" : "light"); };
  apply();
  root.setAttribute("data-theme-auto", "");
  if (dark && dark.addEventListener) {
    dark.addEventListener("change", function () {
      if (root.hasAttribute("data-theme-auto")) apply();
    });
  }
})();
