// The example host: plays the Unity Editor, the user's install step, BepInEx and the game, one typed command a line.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Soltemex.IronSightBlur.Example
{
    static class Program
    {
        const string Usage = "Commands: frame [n], grab, drop, aim, lower, scope on|off, toggle, diagnose, scene NAME, quit";

        /// <summary>
        /// The bundle is built and copied beside the plugin's DLL before the rig exists and before
        /// Load adds the plugin component, so the file is in place before that component is added
        /// and sent Awake.
        /// </summary>
        static void Main()
        {
            Rig.InstallBundle();
            Rig rig = new Rig();
            rig.Load();
            Console.WriteLine(Usage);
            string line;
            // Runs until end of input, when ReadLine gives null; a blank line has no words, so it
            // falls to the default case.
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string argument = words.Length > 1 ? words[1] : "";
                switch (words.Length > 0 ? words[0] : "")
                {
                    // "frame" alone runs one frame and "frame 5" runs five; apart from quit, no
                    // other command advances time.
                    case "frame": Rig.Frames(argument == "" ? 1 : int.Parse(argument)); break;
                    case "grab": rig.Grab(true); break;
                    case "drop": rig.Grab(false); break;
                    case "aim": rig.Aim(); break;
                    case "lower": rig.Lower(); break;
                    // Any argument other than "on", or no argument at all, moves the lens away
                    // from the head.
                    case "scope": rig.SetScope(argument == "on"); break;
                    case "toggle": rig.Click("IronSightBlurr: Toggle"); break;
                    case "diagnose": rig.Click("IronSightBlurr: Diagnose"); break;
                    case "scene": SceneManager.LoadScene(argument); break;
                    case "quit":
                        // Destroy only queues the plugin's object, so one more frame runs to
                        // release it and send its shutdown messages before Main returns.
                        UnityEngine.Object.Destroy(rig.Plugin);
                        Time.RunFrame();
                        return;
                    // An unknown command reprints the usage and skips the status line below.
                    default: Console.WriteLine(Usage); continue;
                }
                // After each known command the effect on the eye camera is reported, or "no
                // effect" when the camera has no IronSightBlurrEffect component.
                IronSightBlurrEffect effect = rig.Effect;
                Console.WriteLine(effect == null ? "EyeCam: no effect" : "EyeCam effect: Active=" + effect.Active + " Distance=" + effect.Distance + " Transition=" + effect.Transition + " Radius=" + effect.Radius + " VisualizeNear=" + effect.VisualizeNear + " DebugView=" + effect.DebugView + " RenderCalls=" + effect.RenderCalls + " ProcessedCalls=" + effect.ProcessedCalls);
            }
        }
    }
}
