// The host's actions: one HostSession boots the stand-in game, loads the plugin as BepInEx's loader
// does (a persistent manager object with the plugin component) and runs one action a line. The
// tests drive the same class through the Host program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Host
{
    public class HostSession
    {
        readonly TextWriter output;

        sealed class ConsoleListener : ILogListener
        {
            readonly TextWriter output;
            public ConsoleListener(TextWriter output) { this.output = output; }
            public void LogEvent(object sender, LogEventArgs e) => output.WriteLine($"[{e.Level,-7}: {e.Source.SourceName}] {e.Data}");
            public void Dispose() { }
        }

        public HostSession(string gameDir, TextWriter output)
        {
            this.output = output;
            Debug.Sink = s => output.WriteLine(s);
            Paths.ConfigPath = Path.GetFullPath(Path.Combine(gameDir, "BepInEx", "config"));
            Directory.CreateDirectory(Paths.ConfigPath);
            Application.persistentDataPath = Path.GetFullPath(Path.Combine(gameDir, "persistent"));
            ManualLogSource.Listeners.Add(new ConsoleListener(output));
            GameBoot.Boot(Path.Combine(AppContext.BaseDirectory, "content.txt"));
            LoadPlugins();
            Frames(2);
        }

        /// <summary>As BepInEx's chainloader: every BepInPlugin type of the plugin assembly goes on one persistent manager object.</summary>
        void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Assembly plugin = Assembly.Load("REPOLevelEditor");
            // BepInEx's own chainloader scans the whole plugins folder, sorts plugins by their
            // declared dependencies and skips those whose process, dependency or incompatibility
            // attributes do not match. Here only the one assembly named above is loaded, and its
            // plugin types are added in the order GetTypes returns them, with none of those
            // checks.
            foreach (Type t in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin info = t.GetCustomAttribute<BepInPlugin>();
                output.WriteLine($"Loading [{info.Name} {info.Version}]");
                manager.AddComponent(t);
            }
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Engine.Frame();
                foreach (string o in GUIRecord.Outcomes) output.WriteLine(o);
                GUIRecord.Outcomes.Clear();
            }
        }

        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return;
            output.WriteLine("> " + line);
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(w[0].Length).Trim();
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            try
            {
                switch (w[0])
                {
                    case "frames": Frames(int.Parse(w[1])); break;
                    case "wait": Frames(Mathf.CeilToInt(F(1) * 60f)); break;
                    case "menu": MenuAPI.OpenMenu(w[1]); Frames(1); PrintButtons(); break;
                    case "press": Press(rest); break;
                    case "gui":
                        int nth = 1;
                        if (w.Length > 2 && int.TryParse(w[1], out int n)) { nth = n; rest = rest.Substring(w[1].Length).Trim(); }
                        GUIRecord.PendingClicks.Add((rest, nth));
                        Frames(1);
                        break;
                    case "type":
                        int arrow = rest.IndexOf("=>", StringComparison.Ordinal);
                        GUIRecord.PendingTypes.Add((rest.Substring(0, arrow).Trim(), rest.Substring(arrow + 2).Trim()));
                        Frames(1);
                        break;
                    case "guidrag":
                        GUIRecord.PendingEvents.Enqueue(new Event { type = EventType.MouseDown, mousePosition = new Vector2(F(1), F(2)) });
                        GUIRecord.PendingEvents.Enqueue(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(F(3), F(4)), delta = new Vector2(F(3) - F(1), F(4) - F(2)) });
                        GUIRecord.PendingEvents.Enqueue(new Event { type = EventType.MouseUp, mousePosition = new Vector2(F(3), F(4)) });
                        Frames(3);
                        break;
                    case "mouse": Input.mousePosition = new Vector3(F(1), F(2), 0f); Frames(1); break;
                    case "click":
                        if (w.Length >= 3) { Input.mousePosition = new Vector3(F(1), F(2), 0f); Frames(1); }
                        Vector2 gp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                        GUIRecord.PendingEvents.Enqueue(new Event { type = EventType.MouseDown, mousePosition = gp });
                        Input.Press(KeyCode.Mouse0); Frames(1);
                        GUIRecord.PendingEvents.Enqueue(new Event { type = EventType.MouseUp, mousePosition = gp });
                        Input.Release(KeyCode.Mouse0); Frames(1);
                        break;
                    case "drag": Drag(F(1), F(2), F(3), F(4), w.Length > 5 && w[5] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); break;
                    case "scroll": Input.scrollDelta = F(1); Frames(1); break;
                    case "key": Input.Press(Key(w[1])); Frames(1); Input.Release(Key(w[1])); Frames(1); break;
                    case "hold": Input.Press(Key(w[1])); Frames(1); break;
                    case "release": Input.Release(Key(w[1])); Frames(1); break;
                    case "screen": PrintScreen(); break;
                    case "scene": PrintScene(); break;
                    case "room":
                        if (w[1] == "create") PhotonNetwork.CreateRoom("room");
                        else if (w[1] == "join") PhotonNetwork.JoinRoom("room");
                        else PhotonNetwork.LeaveRoom();
                        Frames(1);
                        output.WriteLine(PhotonNetwork.InRoom ? $"in room, master client: {PhotonNetwork.IsMasterClient}" : "not in a room");
                        break;
                    case "props": PrintProps(); break;
                    case "singleplayer": GameBoot.SetMultiplayer(false); output.WriteLine("game mode: singleplayer"); break;
                    case "multiplayer": GameBoot.SetMultiplayer(true); output.WriteLine("game mode: multiplayer"); break;
                    case "run": Run(w.Length > 1 ? rest : null); break;
                    case "level": output.WriteLine(GameBoot.DescribeLevel()); break;
                    case "chat": GameBoot.RemoteChat(rest); Frames(1); break;
                    default: output.WriteLine("unknown action: " + w[0]); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                output.WriteLine($"bad action '{line}': {ex.Message}");
            }
        }

        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        void Drag(float x1, float y1, float x2, float y2, KeyCode button)
        {
            Input.mousePosition = new Vector3(x1, y1, 0f);
            Frames(1);
            Input.Press(button);
            Frames(1);
            const int steps = 10;
            for (int i = 1; i <= steps; i++)
            {
                Input.mousePosition = new Vector3(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, 0f);
                Frames(1);
            }
            Input.Release(button);
            Frames(1);
        }

        void Press(string label)
        {
            REPOButton button = MenuAPI.VisibleButtons().FirstOrDefault(b => b.labelTMP.text == label);
            if (button == null) { output.WriteLine($"press: no button \"{label}\" is shown"); return; }
            int pages = MenuAPI.OpenPages.Count;
            button.Press();
            Frames(1);
            if (MenuAPI.OpenPages.Count != pages) PrintButtons();
        }

        void PrintButtons()
        {
            foreach (GameObject page in MenuAPI.OpenPages.Where(p => p != null))
            {
                REPOPopupPage popup = page.GetComponent<REPOPopupPage>();
                output.WriteLine(popup != null ? $"page \"{popup.headerText}\":" : $"{page.name}:");
                foreach (REPOButton b in page.GetComponentsInChildren<REPOButton>()) output.WriteLine($"  [{b.labelTMP.text}]");
            }
        }

        void PrintScreen()
        {
            if (GUIRecord.LastPass.Count == 0) output.WriteLine("(nothing drawn)");
            foreach (GUIRecord.Item item in GUIRecord.LastPass) output.WriteLine(item.ToString());
        }

        void PrintScene()
        {
            Scene s = SceneManager.GetActiveScene();
            output.WriteLine($"scene \"{s.name}\":");
            foreach (GameObject root in s.GetRootGameObjects()) PrintObject(root, 1);
        }

        void PrintObject(GameObject go, int depth)
        {
            Transform t = go.transform;
            string comps = string.Join(", ", go.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            output.WriteLine($"{new string(' ', depth * 2)}{go.name}{(go.activeSelf ? "" : " (inactive)")} pos {t.position} rot {t.eulerAngles} scale {t.localScale}{(comps.Length > 0 ? " [" + comps + "]" : "")}");
            foreach (Transform child in t) PrintObject(child.gameObject, depth + 1);
        }

        void PrintProps()
        {
            if (!PhotonNetwork.InRoom) { output.WriteLine("not in a room"); return; }
            foreach (KeyValuePair<object, object> p in PhotonNetwork.CurrentRoom.CustomProperties.OrderBy(p => p.Key.ToString(), StringComparer.Ordinal))
            {
                string v = p.Value?.ToString() ?? "null";
                output.WriteLine($"{p.Key} = {(v.Length > 80 ? v.Substring(0, 80) + $"... ({Encoding.UTF8.GetByteCount(v)} bytes)" : v)}");
            }
        }

        /// <summary>Starts a level and runs frames until it is generated or a window waits for the user.</summary>
        void Run(string level)
        {
            GameBoot.StartRun(level);
            for (int i = 0; i < 60 * 300; i++)
            {
                Frames(1);
                if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                {
                    output.WriteLine("generated:");
                    output.WriteLine(GameBoot.DescribeLevel());
                    return;
                }
                GUIRecord.Item window = GUIRecord.LastPass.FirstOrDefault(it => it.Kind == "window");
                if (window != null)
                {
                    output.WriteLine($"waiting: window \"{window.Text}\" is shown");
                    return;
                }
            }
            output.WriteLine("run: the level did not finish generating");
        }
    }
}
