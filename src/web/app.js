// Reads api/players.json and shows one card per player, with the parts the server shows.
(function () {
  "use strict";

  function el(tag, className, text) {
    var e = document.createElement(tag);
    if (className) e.className = className;
    if (text !== undefined) e.textContent = text;
    return e;
  }

  function duration(seconds) {
    var h = Math.floor(seconds / 3600), m = Math.floor(seconds % 3600 / 60);
    return h > 0 ? h + " h " + m + " min" : m + " min";
  }

  // One titled list; each entry is [icon or "", label, value].
  function list(card, title, entries) {
    card.appendChild(el("h3", "", title));
    var ul = card.appendChild(el("ul"));
    entries.forEach(function (entry) {
      var li = ul.appendChild(el("li"));
      if (entry[0]) { var img = li.appendChild(el("img")); img.src = entry[0]; img.alt = ""; }
      li.appendChild(el("span", "label", entry[1]));
      li.appendChild(el("span", "value", String(entry[2])));
    });
  }

  function render(data) {
    var server = data.server, f = server.features, t = pickLanguage(server.language);
    var date = function (s) { return new Date(s * 1000).toLocaleString(t.code); };
    document.documentElement.lang = t.code;
    document.title = server.title;
    document.getElementById("title").textContent = server.title;
    document.getElementById("summary").textContent = t.world + ": " + server.world +
      (f.playTime ? " · " + t.onlineNow.replace("{0}", server.online) : "");

    var cards = document.getElementById("cards");
    cards.textContent = "";
    if (data.players.length === 0) cards.appendChild(el("p", "", t.none));
    data.players.forEach(function (p) {
      var card = cards.appendChild(el("article", "card"));
      if (p.portrait) {
        var img = card.appendChild(el("img", "portrait"));
        img.src = p.portrait; img.width = p.portraitWidth; img.height = p.portraitHeight; img.alt = p.name;
      }
      card.appendChild(el("h2", "", p.name));
      if (f.playTime) {
        card.appendChild(el("div", p.online ? "online" : "offline", p.online ? t.online : t.offline));
        list(card, t.history, [
          ["", t.played, duration(p.playSeconds)], ["", t.sessions, p.sessions],
          ["", t.firstSeen, date(p.firstSeen)], ["", t.lastSeen, date(p.lastSeen)]]);
      }
      if (f.equipment && p.items.length) list(card, t.equipment, p.items.map(function (i) {
        return [f.itemIcons ? i.icon : "", i.name, t.quality + " " + i.quality];
      }));
      if (f.skills && p.skills.length) list(card, t.skills, p.skills.map(function (s) {
        return ["", s.name, Math.floor(s.level)];
      }));
      // The API gives the statistics in the server's statList order.
      if (f.stats && p.stats.length) list(card, t.stats, p.stats.map(function (s) {
        return ["", t.statNames[s.id] || s.id, Math.round(s.value)];
      }));
    });
  }

  fetch("api/players.json", { cache: "no-store" })
    .then(function (r) { return r.json(); })
    .then(render)
    .catch(function (e) { document.getElementById("summary").textContent = String(e); });
})();
