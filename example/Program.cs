// The start: a short host that does BepInEx's and the game's part on the stand-ins in stubs/.
// It loads the plug-in through the Chainloader, runs frames in real time (about 60 a second) and
// applies one command from standard input between two frames. See README.md for the commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Crispberry_PiPhone;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Set by the quit command and by the pause page's Quit button that World builds; the loop
        /// tests it at the top, so the frame after the command still runs before shutdown.
        /// </summary>
        public static bool QuitRequested;
        /// <summary>
        /// The reader thread fills this queue and the main loop drains it, one command per frame;
        /// at end of input the thread marks it complete, so the loop can tell "nothing yet" from
        /// "nothing more".
        /// </summary>
        private static readonly BlockingCollection<string> Commands = new BlockingCollection<string>();
        private static World _world;

        public static int Main(string[] args)
        {
            // With no options the game folder is "game", the nickname is "Player", no port is set
            // so the session runs offline, and the phone plug-in is left out.
            string game = "game", name = "Player";
            int host = 0, join = 0;
            bool phone = false;
            // Options that take a value consume the next argument by advancing i; an unknown
            // option stops the host with exit code 2 before anything is installed.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": game = args[++i]; break;
                    case "--host": host = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--join": join = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--name": name = args[++i]; break;
                    case "--phone": phone = true; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }
            // Set before Install reads Paths.PluginPath.
            Paths.SetGame(game, "PEAK.exe");
            _world = new World();
            _world.Start();

            // The shop is always installed; the phone plug-in is installed only with --phone, and
            // otherwise its folder from an earlier run is deleted so the Chainloader cannot find
            // it.
            Install("Summit_Supply_Shop", true);
            Install("Crispberry_PiPhone", phone);
            // Plug-ins load once their DLLs are in place; one frame then runs before
            // LoadItemDatabase, so they first see a game whose item database has not arrived.
            Chainloader.LoadPlugins();
            Frame();
            _world.LoadItemDatabase();

            // --join wins when both ports are given, and a failed join exits with code 1; hosting
            // and offline play have no failure path here. The user id is the nickname prefixed
            // with "user-".
            if (join > 0)
            {
                if (!PhotonNetwork.JoinRoom(join, name, "user-" + name)) { Console.WriteLine("Could not join the room on port " + join + "."); return 1; }
            }
            else if (host > 0) PhotonNetwork.HostRoom(host, name, "user-" + name);
            else PhotonNetwork.ConnectOffline(name, "user-" + name);

            // Console.ReadLine blocks, so a background thread feeds the queue and frames never
            // stall on input; as a background thread it does not keep the process alive after Main
            // returns.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) Commands.Add(line);
                Commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            // The game loads for half a second (its item database arrives) before it takes input.
            double waitUntil = 0.5;
            long frames = 0;
            while (!QuitRequested)
            {
                string command;
                // A command is taken only once any wait has passed. Run returns 0 for most
                // commands, so the next can run on the following frame. When input has ended and
                // the queue is empty, the loop ends, but only after a pending wait runs out.
                if (clock.Elapsed.TotalSeconds >= waitUntil && Commands.TryTake(out command))
                    waitUntil = Run(command.Trim(), clock.Elapsed.TotalSeconds);
                else if (Commands.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil)
                    break;
                Frame();
                frames++;
                // Targets 60 frames a second of real time: after 120 frames the target is 2.0 s,
                // so at 1.9 s elapsed it sleeps 0.1 s; when it falls behind it skips the sleep
                // until the frames catch up.
                double ahead = frames / 60.0 - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            Engine.Quit();
            PhotonNetwork.Disconnect();
            return 0;
        }

        /// <summary>
        /// Puts a plug-in's DLL into BepInEx/plugins (over an older copy, keeping what the plug-in
        /// keeps beside it, such as presets), or takes its folder out, as a player installs mods.
        /// </summary>
        private static void Install(string name, bool installed)
        {
            // Each plug-in has its own folder named after it, holding the same-named DLL copied
            // from the host's output directory.
            string dir = Path.Combine(Paths.PluginPath, name);
            // Removal deletes the whole folder, including anything the plug-in saved there;
            // installing overwrites only the DLL.
            if (!installed) { if (Directory.Exists(dir)) Directory.Delete(dir, true); return; }
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(dir, name + ".dll"), true);
        }

        private static void Frame()
        {
            // Network messages are handled first, so callbacks such as a player entering the room
            // take effect before this frame's updates.
            PhotonNetwork.Service();
            Engine.RunFrame(1f / 60f);
        }

        /// <summary>Runs one command; returns the time before the next one may run.</summary>
        private static double Run(string line, double now)
        {
            // Blank lines and lines starting with # are skipped without the echo, and the next
            // command may run at once.
            if (line.Length == 0 || line.StartsWith("#")) return 0;
            // Only the first space splits the command word from its argument: "click Buy Rope"
            // gives "click" and "Buy Rope".
            string[] parts = line.Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            Console.WriteLine("> " + line);
            switch (parts[0])
            {
                case "key":
                    // Names joined by '+' are parsed case-insensitively into KeyCode values, so
                    // "leftcontrol+s" queues LeftControl and S in one call.
                    Input.QueueKeys(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray());
                    break;
                case "screen": Screen(); break;
                case "click": Click(rest); break;
                case "type": TypeInto(rest); break;
                case "luggage": if (!_world.OpenLuggage()) Console.WriteLine("No closed luggage nearby."); break;
                case "pause": _world.PausePage.SetActive(true); break;
                case "unpause": _world.PausePage.SetActive(false); break;
                // With no name, "Level" is loaded; World rebuilds its scene on every load.
                case "scene": SceneManager.LoadScene(rest.Length > 0 ? rest : "Level"); break;
                case "inventory": foreach (string l in World.Inventory()) Console.WriteLine(l); break;
                case "input": Console.WriteLine(World.InputState()); break;
                case "phone": Phone(rest); break;
                // Returns an absolute time: "wait 1.5" given at 3.2 s holds the next command until
                // 4.7 s while frames keep running.
                case "wait": return now + double.Parse(rest, CultureInfo.InvariantCulture);
                case "quit": QuitRequested = true; break;
                default: Console.WriteLine("Unknown command: " + parts[0]); break;
            }
            return 0;
        }

        private static string Label(Component c)
        {
            var texts = c.GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.enabled && !string.IsNullOrEmpty(t.text));
            // Splitting with null separators breaks at any whitespace, so a child "Buy\n  Rope"
            // and a second child "x2" become "Buy Rope x2", the form that Click compares against.
            return string.Join(" ", texts.Select(t => string.Join(" ", t.text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))));
        }

        /// <summary>The visible buttons, input fields and labels, in hierarchy order.</summary>
        private static List<Component> Visible()
        {
            // Starts at each scene root in turn, so the list follows the hierarchy depth first.
            var found = new List<Component>();
            foreach (GameObject root in Engine.RootObjects) Walk(root.transform, found);
            return found;
        }

        private static void Walk(Transform t, List<Component> found)
        {
            // An inactive object, a disabled canvas or a fully transparent canvas group hides its
            // whole subtree, so the walk stops there.
            if (!t.gameObject.activeInHierarchy) return;
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.alpha <= 0f) return;
            // An enabled button or input field is one entry and its children are not visited, so a
            // button's text appears only through Label; a disabled one falls through and its
            // children are walked.
            Component leaf = (Component)t.GetComponent<Button>() ?? t.GetComponent<TMP_InputField>();
            if (leaf != null && ((Behaviour)leaf).enabled) { found.Add(leaf); return; }
            TextMeshProUGUI label = t.GetComponent<TextMeshProUGUI>();
            if (label != null && label.enabled && !string.IsNullOrWhiteSpace(label.text)) found.Add(label);
            Image art = t.GetComponent<Image>();
            // Images count only when their texture name begins with "SSS_", the prefix ShopArt
            // gives the plug-in's own art.
            if (art != null && art.sprite != null && art.sprite.texture != null && art.sprite.texture.name.StartsWith("SSS_")) found.Add(art);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), found);
        }

        private static string Describe(Component c)
        {
            var field = c as TMP_InputField;
            if (field != null) return "{" + (field.placeholder as TMP_Text)?.text + ": " + field.text + "}";
            var button = c as Button;
            if (button != null) return "[" + Label(button) + "]" + (button.interactable ? "" : " (disabled)");
            var art = c as Image;
            if (art != null) return "<" + art.sprite.texture.name.Substring(4) + ">";
            return ((TextMeshProUGUI)c).text.Replace("\n", " ");
        }

        private static void Screen()
        {
            var sb = new StringBuilder();
            foreach (Component c in Visible()) sb.AppendLine(Describe(c));
            Console.Write(sb.ToString());
        }

        private static void Click(string rest)
        {
            // A trailing number picks among buttons with the same label: "click Buy 2" presses the
            // second "Buy". TryParse sets n to 0 on failure, so n is reset to 1, and "click Buy
            // Rope" keeps its full text.
            int n = 1;
            int space = rest.LastIndexOf(' ');
            if (space > 0 && int.TryParse(rest.Substring(space + 1), out n)) rest = rest.Substring(0, space);
            else n = 1;
            var buttons = Visible().OfType<Button>().ToList();
            // An exact, case-insensitive label match wins; only when there is none does a label
            // that starts with the text and a space count, so "Buy" matches "[Buy Rope]" but not
            // "[Buyer]".
            var named = buttons.Where(b => string.Equals(Label(b), rest, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 0) named = buttons.Where(b => Label(b).StartsWith(rest + " ", StringComparison.OrdinalIgnoreCase)).ToList();
            // Skip with zero or a negative count skips nothing, so "click Buy 0" acts like 1; a
            // number beyond the matches finds no button.
            Button button = named.Skip(n - 1).FirstOrDefault();
            if (button == null) Console.WriteLine("No button \"" + rest + "\" on screen.");
            else if (!button.Press()) Console.WriteLine("Button \"" + rest + "\" is disabled.");
        }

        /// <summary>FIELD is a field's placeholder or its current text, the longest that fits; the rest is typed.</summary>
        private static void TypeInto(string rest)
        {
            // The longest key wins: with placeholders "Price" and "Price each", the command "type
            // Price each 12" matches both, picks "Price each" and types "12". On equal length, the
            // first field found stays.
            TMP_InputField best = null;
            string key = null;
            foreach (TMP_InputField f in Visible().OfType<TMP_InputField>())
            {
                foreach (string k in new[] { (f.placeholder as TMP_Text)?.text, f.text })
                {
                    if (string.IsNullOrEmpty(k) || (key != null && k.Length <= key.Length)) continue;
                    // A key must equal the whole text or be followed by a space, so "Price" does
                    // not match "Prices 3".
                    if (rest == k || rest.StartsWith(k + " ", StringComparison.Ordinal)) { best = f; key = k; }
                }
            }
            if (best == null) { Console.WriteLine("No such field on screen."); return; }
            // Cleared first so the typed text replaces the old value rather than extending it.
            best.text = string.Empty;
            best.SimulateType(rest.Substring(key.Length).Trim());
            best.SimulateSubmit();
        }

        private static void Phone(string rest)
        {
            // Splits like Run: the phone subcommand, then the rest, which may contain spaces, as
            // in an app's display name.
            string[] p = rest.Split(' ', 2);
            string arg = p.Length > 1 ? p[1] : string.Empty;
            bool ok = true;
            switch (p[0])
            {
                // A bare "phone" changes nothing and falls through to the status dump below; other
                // known subcommands return after any failure message.
                case "": break;
                case "install": ok = PiPhoneApi.Install(AppId(arg)); break;
                case "open": ok = PiPhoneApi.OpenApp(AppId(arg)); break;
                case "shade": ok = PiPhoneApi.PressShade(arg); break;
                // Reports failure when the phone was not open before Back.
                case "back": ok = PiPhoneApi.IsOpen; PiPhoneApi.Back(); break;
                // Toggles between landscape and portrait and is never reported as a failure.
                case "rotate": PiPhoneApi.SetLandscape(!PiPhoneApi.IsLandscape); break;
                case "close": PiPhoneApi.Close(); break;
                default: Console.WriteLine("Unknown phone command: " + p[0]); return;
            }
            if (!ok) Console.WriteLine("The phone did not do that.");
            if (p[0].Length > 0) return;
            Console.WriteLine("phone: " + PiPhoneApi.Describe());
            Console.WriteLine("home: " + string.Join(", ", PiPhoneApi.HomeApps.Select(a => a.DisplayName)));
            Console.WriteLine("store: " + string.Join(", ", PiPhoneApi.StoreApps.Select(a => a.DisplayName + (PiPhoneApi.IsInstalled(a.Id) ? " (installed)" : ""))));
            foreach (var notice in PiPhoneApi.Notices) Console.WriteLine("notice: " + notice.Title + ": " + notice.Message);
        }

        /// <summary>An app by id or by display name.</summary>
        private static string AppId(string app)
        {
            // Display names are matched case-insensitively; with no match, the text is passed on
            // unchanged, so an exact id also works.
            var match = PiPhoneApi.Apps.FirstOrDefault(a => string.Equals(a.DisplayName, app, StringComparison.OrdinalIgnoreCase));
            return match != null ? match.Id : app;
        }
    }
}
