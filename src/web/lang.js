// The page's words and the names of the default statistics (StatList), by language code.
var LANGUAGES = (function () {
  "use strict";
  var statIds = ["Deaths", "EnemyKills", "BossKills", "PlayerKills", "Builds", "Crafts", "TreeChops", "MineHits",
    "FishCaught", "CreatureTamed", "FoodEaten", "PortalsUsed", "DistanceTraveled", "DistanceSail", "ArrowsShot", "Jumps"];
  var keys = ["online", "offline", "onlineNow", "world", "none", "history", "played", "sessions", "firstSeen",
    "lastSeen", "equipment", "quality", "skills", "stats"];
  var all = {};
  function add(code, words, stats) {
    var t = { code: code, statNames: {} };
    keys.forEach(function (k, i) { t[k] = words[i]; });
    statIds.forEach(function (id, i) { t.statNames[id] = stats[i]; });
    all[code] = t;
  }
  add("en", ["Online", "Offline", "Online now: {0}", "World", "No players yet.", "Play time", "Time played", "Sessions",
    "First seen", "Last seen", "Equipment", "Quality", "Skills", "Statistics"],
    ["Deaths", "Enemies killed", "Bosses killed", "Players killed", "Pieces built", "Items crafted", "Trees chopped",
      "Mining hits", "Fish caught", "Creatures tamed", "Food eaten", "Portals used", "Distance traveled",
      "Distance sailed", "Arrows shot", "Jumps"]);
  add("de", ["Online", "Offline", "Jetzt online: {0}", "Welt", "Noch keine Spieler.", "Spielzeit", "Gespielt", "Sitzungen",
    "Zuerst gesehen", "Zuletzt gesehen", "Ausrüstung", "Qualität", "Fertigkeiten", "Statistiken"],
    ["Tode", "Getötete Gegner", "Getötete Bosse", "Getötete Spieler", "Gebaute Teile", "Hergestellte Gegenstände",
      "Gefällte Bäume", "Bergbauschläge", "Gefangene Fische", "Gezähmte Kreaturen", "Gegessene Speisen",
      "Benutzte Portale", "Zurückgelegte Strecke", "Gesegelte Strecke", "Geschossene Pfeile", "Sprünge"]);
  add("fr", ["En ligne", "Hors ligne", "En ligne : {0}", "Monde", "Aucun joueur pour l'instant.", "Temps de jeu",
    "Temps joué", "Sessions", "Première visite", "Dernière visite", "Équipement", "Qualité", "Compétences", "Statistiques"],
    ["Morts", "Ennemis tués", "Boss tués", "Joueurs tués", "Pièces construites", "Objets fabriqués", "Arbres abattus",
      "Coups de pioche", "Poissons pêchés", "Créatures apprivoisées", "Repas", "Portails utilisés", "Distance parcourue",
      "Distance en bateau", "Flèches tirées", "Sauts"]);
  add("es", ["En línea", "Desconectado", "En línea: {0}", "Mundo", "Aún no hay jugadores.", "Tiempo de juego",
    "Tiempo jugado", "Sesiones", "Visto por primera vez", "Visto por última vez", "Equipo", "Calidad", "Habilidades",
    "Estadísticas"],
    ["Muertes", "Enemigos abatidos", "Jefes abatidos", "Jugadores abatidos", "Piezas construidas", "Objetos fabricados",
      "Árboles talados", "Golpes de minería", "Peces pescados", "Criaturas domadas", "Comidas", "Portales usados",
      "Distancia recorrida", "Distancia navegada", "Flechas disparadas", "Saltos"]);
  add("pt", ["Online", "Offline", "Online agora: {0}", "Mundo", "Ainda não há jogadores.", "Tempo de jogo", "Tempo jogado",
    "Sessões", "Visto pela primeira vez", "Visto pela última vez", "Equipamento", "Qualidade", "Habilidades", "Estatísticas"],
    ["Mortes", "Inimigos mortos", "Chefes mortos", "Jogadores mortos", "Peças construídas", "Itens fabricados",
      "Árvores cortadas", "Golpes de mineração", "Peixes pescados", "Criaturas domadas", "Refeições", "Portais usados",
      "Distância percorrida", "Distância navegada", "Flechas disparadas", "Saltos"]);
  add("ru", ["В сети", "Не в сети", "Сейчас в сети: {0}", "Мир", "Игроков пока нет.", "Время в игре", "Сыграно",
    "Сеансы", "Впервые", "Последний раз", "Снаряжение", "Качество", "Навыки", "Статистика"],
    ["Смерти", "Убито врагов", "Убито боссов", "Убито игроков", "Построено", "Создано предметов", "Срублено деревьев",
      "Удары кирки", "Поймано рыбы", "Приручено существ", "Съедено блюд", "Использовано порталов", "Пройдено",
      "Проплыто", "Выпущено стрел", "Прыжки"]);
  add("pl", ["Online", "Offline", "Teraz online: {0}", "Świat", "Brak graczy.", "Czas gry", "Czas w grze", "Sesje",
    "Pierwszy raz", "Ostatnio", "Ekwipunek", "Jakość", "Umiejętności", "Statystyki"],
    ["Śmierci", "Zabici wrogowie", "Zabici bossowie", "Zabici gracze", "Zbudowane elementy", "Wytworzone przedmioty",
      "Ścięte drzewa", "Uderzenia kilofem", "Złowione ryby", "Oswojone stworzenia", "Zjedzone posiłki", "Użyte portale",
      "Przebyty dystans", "Dystans żeglugi", "Wystrzelone strzały", "Skoki"]);
  add("it", ["Online", "Offline", "Online ora: {0}", "Mondo", "Ancora nessun giocatore.", "Tempo di gioco",
    "Tempo giocato", "Sessioni", "Visto la prima volta", "Visto l'ultima volta", "Equipaggiamento", "Qualità", "Abilità",
    "Statistiche"],
    ["Morti", "Nemici uccisi", "Boss uccisi", "Giocatori uccisi", "Pezzi costruiti", "Oggetti creati", "Alberi abbattuti",
      "Colpi di piccone", "Pesci pescati", "Creature addomesticate", "Cibo mangiato", "Portali usati", "Distanza percorsa",
      "Distanza navigata", "Frecce scoccate", "Salti"]);
  return all;
})();

// A language code from the server's setting; "auto" takes the browser's first known language,
// and English when it has none of them.
function pickLanguage(setting) {
  "use strict";
  if (LANGUAGES[setting]) return LANGUAGES[setting];
  var wanted = navigator.languages || [navigator.language || ""];
  for (var i = 0; i < wanted.length; i++) {
    var code = String(wanted[i]).toLowerCase().split("-")[0];
    if (LANGUAGES[code]) return LANGUAGES[code];
  }
  return LANGUAGES.en;
}
