/*
 * Runs the plug-in in a headless host driven from the command line. Arguments become either
 * HostOptions settings, which are fixed when the Host is built, or a chain of Action<Host>
 * delegates for frame-timed events. Once the Host exists and its folders and world are printed,
 * the chain is replayed against it before Start and RunFrames. After that the scene summary and
 * the DestroyPlugin result are printed, and the host is disposed on every path. Exit code 0 means
 * help or a run with no recorded exceptions, 1 means recorded exceptions or a throw once the host
 * existed, and 2 means an argument or number error before that.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TelbeVex.Example
{
    public static class Program
    {
        private const string Usage =
            "Usage: TelbeVex.Example [options]\n" +
            "  --frames N             frames to run (default 300, 60 per second)\n" +
            "  --press KEY@F          press a key during frame F, e.g. F8@10; LeftControl+R@40 holds LeftControl (repeatable)\n" +
            "  --move X,Z@F           move the player onto the ground at (X, Z) before frame F (repeatable)\n" +
            "  --start X,Z            player start (default 0,0)\n" +
            "  --world FOLDER[@F]     world from height.png, biome.png, forest.png, world.txt (default: built-in world),\n" +
            "                         or loaded before frame F as another world\n" +
            "  --bepinex FOLDER       BepInEx folder with config/ and plugins/ (default: BepInEx beside the program)\n" +
            "  --plugin GUID          another loaded plug-in, e.g. BetterContinents, render_limits (repeatable)\n" +
            "  --overlay-at F         print the overlay text drawn in frame F (repeatable)\n" +
            "  --weather NAME[@F]     weather name at start (default Clear), or from frame F (repeatable)";

        public static int Main(string[] args)
        {
            HostOptions options = new HostOptions { Output = Console.Out };
            // Stays null until construction succeeds; the catch filters below use this to tell
            // usage errors from failures during the run.
            Host host = null;
            int frames = 300;
            try
            {
                // Each frame-timed option appends one call, and the multicast delegate invokes
                // them in command-line order; they wait because methods like PressAt need a Host
                // instance.
                Action<Host> schedule = null;
                for (int i = 0; i < args.Length; i++)
                {
                    string option = args[i];
                    // Checked before the value lookup, so --help needs no value and stops parsing
                    // wherever it appears, though options before it are still parsed and may throw
                    // first.
                    if (option == "--help" || option == "-h")
                    {
                        Console.WriteLine(Usage);
                        return 0;
                    }
                    // Every other option, even an unknown one, takes the next argument as its
                    // value, so a trailing unknown option reports a missing value rather than an
                    // unknown option.
                    if (i + 1 >= args.Length)
                    {
                        throw new ArgumentException("missing value after " + option);
                    }
                    string value = args[++i];
                    switch (option)
                    {
                        case "--frames":
                            frames = int.Parse(value, CultureInfo.InvariantCulture);
                            break;
                        case "--press":
                            {
                                int frame;
                                // "LeftControl+R@40" splits at the last '@' into "LeftControl+R"
                                // and frame 40, then into the keys LeftControl and R.
                                KeyCode[] keys = ParseKeys(SplitAt(value, out frame));
                                schedule += h => h.PressAt(frame, keys);
                                break;
                            }
                        case "--move":
                            {
                                int frame;
                                Vector2 point = ParsePoint(SplitAt(value, out frame));
                                schedule += h => h.MoveAt(frame, point.x, point.y);
                                break;
                            }
                        case "--start":
                            {
                                Vector2 point = ParsePoint(value);
                                // The point's second coordinate is world Z; height is passed as 0.
                                options.PlayerStart = new Vector3(point.x, 0f, point.y);
                                break;
                            }
                        case "--world":
                            // With a frame the folder is loaded here during parsing, so any error
                            // from HostWorld.Load surfaces before the host is built; without one
                            // it becomes the starting world folder.
                            if (value.Contains("@"))
                            {
                                int frame;
                                HostWorld world = HostWorld.Load(SplitAt(value, out frame));
                                schedule += h => h.WorldAt(frame, world);
                            }
                            else
                            {
                                options.WorldFolder = value;
                            }
                            break;
                        case "--bepinex":
                            options.BepInExFolder = value;
                            break;
                        case "--plugin":
                            options.Plugins.Add(value);
                            break;
                        case "--overlay-at":
                            {
                                int frame = int.Parse(value, CultureInfo.InvariantCulture);
                                schedule += h => h.OverlayAt(frame);
                                break;
                            }
                        case "--weather":
                            // "Rain@120" schedules weather "Rain" at frame 120, while a name
                            // without '@' replaces the start weather.
                            if (value.Contains("@"))
                            {
                                int frame;
                                string name = SplitAt(value, out frame);
                                schedule += h => h.WeatherAt(frame, name);
                            }
                            else
                            {
                                options.Weather = value;
                            }
                            break;
                        default:
                            throw new ArgumentException("unknown option " + option);
                    }
                }

                host = new Host(options);
                Console.WriteLine("[Host] BepInEx folder " + host.BepInExFolder + "; plug-in folder " + host.PluginFolder);
                Console.WriteLine("[Host] world \"" + host.World.Name + "\", other plug-ins: " + (options.Plugins.Count == 0 ? "none" : string.Join(", ", options.Plugins)));
                // Registered before Start and RunFrames so every scheduled action is in place
                // before any frame runs.
                schedule?.Invoke(host);
                host.Start();
                host.RunFrames(frames);
                Console.WriteLine(host.Summarize());
                Console.WriteLine(host.DestroyPlugin());
                // Both recorded exception lists count; any entry makes the exit code 1.
                int exceptions = host.Exceptions.Count + host.EngineExceptions.Count;
                Console.WriteLine("[Host] " + host.Log.Count + " log lines, " + exceptions + " exception(s).");
                return exceptions == 0 ? 0 : 1;
            }
            catch (ArgumentException exception) when (host == null)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (FormatException exception) when (host == null)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("[Host] exception: " + exception);
                return 1;
            }
            finally
            {
                // Runs on every return path, including help and usage errors, and does nothing
                // when construction never happened.
                host?.Dispose();
            }
        }

        /// <summary>"F8@10" gives "F8" and frame 10.</summary>
        private static string SplitAt(string value, out int frame)
        {
            // LastIndexOf leaves any earlier '@' in the returned part; a value with no '@' is
            // rejected.
            int at = value.LastIndexOf('@');
            if (at < 0)
            {
                throw new ArgumentException("expected VALUE@FRAME, got " + value);
            }
            frame = int.Parse(value.Substring(at + 1), CultureInfo.InvariantCulture);
            return value.Substring(0, at);
        }

        private static KeyCode[] ParseKeys(string text)
        {
            // "LeftControl+R" gives two keys, kept in written order.
            string[] names = text.Split('+');
            KeyCode[] keys = new KeyCode[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // Trimmed and case-insensitive, so " leftcontrol " is accepted; an empty name,
                // such as the tail of "R+", fails and aborts with a usage error.
                if (!Enum.TryParse(names[i].Trim(), true, out keys[i]))
                {
                    throw new ArgumentException("unknown key " + names[i]);
                }
            }
            return keys;
        }

        private static Vector2 ParsePoint(string text)
        {
            // Exactly one comma is required, and invariant culture means decimals use a point, so
            // "2.5,-4" gives (2.5, -4) and "2,5,-4" is rejected.
            string[] parts = text.Split(',');
            if (parts.Length != 2)
            {
                throw new ArgumentException("expected X,Z, got " + text);
            }
            return new Vector2(
                float.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture),
                float.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture));
        }
    }
}
