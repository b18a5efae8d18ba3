// Torlefen's page behaviour. The pages work without it: every action is a plain form post.
// The content security policy allows no inline script, so every hook the markup carries lives here:
// data-confirm, data-autosubmit, the first-run wizard (data-wizard, data-engine, data-postgres,
// data-test-connection, data-test-result), the anti-forgery token and the live status over /ws.
(function () {
  "use strict";

  // A button or form with data-confirm asks before it is sent.
  document.addEventListener("submit", function (event) {
    var submitter = event.submitter;
    var text = (submitter && submitter.getAttribute("data-confirm")) || event.target.getAttribute("data-confirm");
    if (text && !window.confirm(text)) event.preventDefault();
  });

  // A select with data-autosubmit sends its form on change; the <noscript> button is the fallback.
  document.addEventListener("change", function (event) {
    var field = event.target;
    if (field.hasAttribute && field.hasAttribute("data-autosubmit") && field.form) {
      if (field.form.requestSubmit) field.form.requestSubmit(); else field.form.submit();
    }
  });

  // The first-run wizard: the PostgreSQL fields show only for that engine.
  document.querySelectorAll("form[data-wizard]").forEach(function (form) {
    var postgres = form.querySelector("[data-postgres]");
    if (!postgres) return;
    var sync = function () {
      var chosen = form.querySelector("[data-engine]:checked");
      postgres.hidden = !chosen || chosen.value !== "postgres";
    };
    form.querySelectorAll("[data-engine]").forEach(function (radio) { radio.addEventListener("change", sync); });
    sync();
  });

  // "Prova la connessione": the same form, posted to the button's formaction, answers {ok, message}.
  document.querySelectorAll("[data-test-connection]").forEach(function (button) {
    button.addEventListener("click", function (event) {
      event.preventDefault();
      var form = button.form;
      var result = form.querySelector("[data-test-result]");
      button.disabled = true;
      if (result) { result.className = "test-result"; result.textContent = "Provo la connessione…"; }
      fetch(button.formAction, { method: "POST", body: new FormData(form), credentials: "same-origin" })
        .then(function (response) { return response.json(); })
        .then(function (answer) {
          if (!result) return;
          result.className = "test-result " + (answer.ok ? "gain" : "loss");
          result.textContent = answer.message || (answer.ok ? "Connessione riuscita." : "Connessione non riuscita.");
        })
        .catch(function () {
          if (result) { result.className = "test-result loss"; result.textContent = "Nessuna risposta da Torlefen: riprova."; }
        })
        .then(function () { button.disabled = false; });
    });
  });

  // The rest needs a signed-in page: the main layout marks its status strip with data-status.
  var strip = document.querySelector("[data-status]");
  if (!strip) return;

  // The anti-forgery token, fetched on load as the /api/antiforgery endpoint expects: it also
  // sets the cookie half of the pair. Calls to /api that change something send it back under the
  // header it names, from window.torlefen.csrf.
  fetch("/api/antiforgery", { credentials: "same-origin" })
    .then(function (response) { return response.ok ? response.json() : null; })
    .then(function (answer) { if (answer) window.torlefen = { csrf: answer }; })
    .catch(function () { });

  function field(name) { return strip.querySelector("[data-field='" + name + "']"); }

  function setText(name, text) {
    var element = field(name);
    if (element && text != null) element.textContent = text;
  }

  function ago(seconds) {
    if (seconds < 60) return Math.max(0, seconds) + " s fa";
    if (seconds < 3600) return Math.floor(seconds / 60) + " min fa";
    if (seconds < 86400) return Math.floor(seconds / 3600) + " h fa";
    return Math.floor(seconds / 86400) + " g fa";
  }

  function show(snapshot) {
    strip.setAttribute("data-bot", snapshot.bot);
    setText("botLabel", snapshot.botLabel);
    setText("botShort", snapshot.botShort);
    setText("now", snapshot.now);
    if (typeof snapshot.ageSeconds === "number") setText("age", ago(snapshot.ageSeconds));
    var root = document.documentElement;
    // A stored theme wins; "auto" hands the choice back to the system, as early.js does.
    if (snapshot.theme === "light" || snapshot.theme === "dark") {
      root.removeAttribute("data-theme-auto");
      root.setAttribute("data-theme", snapshot.theme);
    } else if (snapshot.theme === "auto" && !root.hasAttribute("data-theme-auto")) {
      var dark = window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)").matches;
      root.setAttribute("data-theme-auto", "");
      root.setAttribute("data-theme", dark ? "dark" : "light");
    }
  }

  // The live status: one snapshot on every change, reconnecting while the page stays open.
  var offline = field("offline");
  var wait = 2000;
  function connect() {
    if (!window.WebSocket) return;
    var socket = new WebSocket((location.protocol === "https:" ? "wss://" : "ws://") + location.host + "/ws");
    socket.onopen = function () { wait = 2000; if (offline) offline.hidden = true; };
    socket.onmessage = function (message) {
      try { show(JSON.parse(message.data)); } catch (e) { }
    };
    socket.onclose = function () {
      if (offline) offline.hidden = false;
      setTimeout(connect, wait);
      wait = Math.min(wait * 2, 60000);
    };
  }
  connect();
})();
