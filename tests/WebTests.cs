/*
 * Serves the web page from a running server and checks it over HTTP. It covers bundled files with
 * a custom-directory override, and the players list with a hidden player and skills turned off. It
 * also covers portraits and icons, 404 and 405 refusals, HEAD and OPTIONS replies, and a 400 to a
 * malformed request line. Cards are stored directly through ServerSide.Save rather than uploaded
 * over the link. Config is set before StartServer so the page starts on the chosen port.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ValheimPlayerCards;
using Xunit;

namespace Tests
{
    public class WebTests
    {
        [Fact]
        public void The_page_serves_its_files_the_api_and_images_and_answers_what_it_does_not_serve()
        {
            using var game = new TestGame();
            int port = TestGame.FreePort();
            string custom = Path.Combine(game.Dir, "page");
            Directory.CreateDirectory(custom);
            // A style.css in the custom directory replaces the bundled one. Files it lacks, such
            // as lang.js, still come from the bundled page.
            File.WriteAllText(Path.Combine(custom, "style.css"), "body { color: red; }");
            Plugin.WebEnabled.Value = true;
            Plugin.WebHost.Value = "127.0.0.1";
            Plugin.WebPort.Value = port;
            Plugin.CustomPageDirectory.Value = custom;
            // The lower-case "ghost" hides the player saved as "Ghost".
            Plugin.HiddenPlayers.Value = "ghost";
            Plugin.ShowSkills.Value = false;
            game.StartServer();
            var card = ProtocolTests.Card(TestGame.Png(3, 5));
            // The sample icon's three bytes are replaced by a real 16×16 PNG for the served icon.
            card.Icons[0].Png = TestGame.Png(16, 16);
            ServerSide.Save("Astrid", Protocol.Serialize(card));
            ServerSide.Save("Ghost", Protocol.Serialize(card));
            game.RunUntil(() => game.Api("api/players.json").Contains("Astrid"));

            using var http = new HttpClient { BaseAddress = new System.Uri($"http://127.0.0.1:{port}/") };
            // HttpClient.Send is synchronous, so each check runs in order without await.
            HttpResponseMessage Get(string path, HttpMethod method = null) =>
                http.Send(new HttpRequestMessage(method ?? HttpMethod.Get, path));
            string Text(string path) => Get(path).Content.ReadAsStringAsync().Result;

            // The root path serves the page, which references app.js.
            Assert.Contains("app.js", Text(""));
            Assert.Contains("pickLanguage", Text("lang.js"));
            Assert.Equal("body { color: red; }", Text("style.css"));
            string list = Text("api/players.json");
            Assert.DoesNotContain("Ghost", list);
            // With ShowSkills off, skills are served empty even though the card has one, and the
            // features flags report it.
            Assert.Contains("\"skills\":[]", list);
            Assert.Contains("\"features\":{\"playTime\":true,\"equipment\":true,\"itemIcons\":true,\"skills\":false", list);
            // The query string is ignored. The served portrait is byte for byte the stored file.
            Assert.Equal(File.ReadAllBytes(Directory.GetFiles(game.Dir, "astrid.png", SearchOption.AllDirectories).Single()),
                Get("portraits/astrid.png?v=1").Content.ReadAsByteArrayAsync().Result);
            Assert.Equal("image/png", Get("icons/armorbronzechest-1.png").Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, Get("portraits/ghost.png").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Get("api/players/ghost.json").StatusCode);
            // A path climbing out of the page folder is answered 404.
            Assert.Equal(HttpStatusCode.NotFound, Get("../BepInEx/config/Pelvotix.ValheimPlayerCards.cfg").StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Get("", HttpMethod.Post).StatusCode);
            var head = Get("api/players.json", HttpMethod.Head);
            // HEAD reports the same length as the GET body but sends no body.
            Assert.Equal((HttpStatusCode.OK, (long)Encoding.UTF8.GetByteCount(list)), (head.StatusCode, head.Content.Headers.ContentLength.Value));
            var options = Get("api/players.json", HttpMethod.Options);
            // OPTIONS answers 204 with a wildcard CORS origin.
            Assert.Equal((HttpStatusCode.NoContent, "*"), (options.StatusCode, options.Headers.GetValues("Access-Control-Allow-Origin").Single()));

            using var raw = new TcpClient();
            raw.Connect(IPAddress.Loopback, port);
            // A request line with no method, path and version gets a 400 status line.
            raw.GetStream().Write(Encoding.ASCII.GetBytes("NONSENSE\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 400", new StreamReader(raw.GetStream()).ReadLine());
        }
    }
}
