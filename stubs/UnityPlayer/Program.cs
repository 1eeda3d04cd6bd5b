// Stand-in for Unity's player: loads the game, boots it and runs its frames, with the input typed
// one command a line on standard input, and prints what the screen shows and what was heard.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static int Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        StandIn.Boot(typeof(ConvoyBoot).Assembly);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Each non-blank command is echoed with a "> " prefix, so the transcript shows which
            // output belongs to which command.
            Console.WriteLine("> " + line.Trim());
            if (words[0] == "quit") break;
            // A missing word (IndexOutOfRangeException), a bad number, or an unknown key, command
            // or focus value prints the usage line; any other exception is printed whole. Either
            // way, reading continues.
            try { Obey(words); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("usage: size W H | wait S | press KEY | hold KEY | release KEY | mouse X Y | click X Y | focus off|on | screen | quit");
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e);
            }
        }
        return 0;
    }

    /// <summary>
    /// The number of StandIn.Heard entries already reported, so each wait prints only newer sounds.
    /// </summary>
    private static int reported;

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses the same under any system locale.
    /// </summary>
    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
    /// <summary>
    /// Case-insensitive, so "space" gives KeyCode.Space; an unknown name throws ArgumentException
    /// and prints the usage line.
    /// </summary>
    private static KeyCode Key(string word) => Enum.Parse<KeyCode>(word, true);

    private static void Obey(string[] words)
    {
        switch (words[0])
        {
            // Sizes are cast to int, so "800.9" becomes 800.
            case "size": StandIn.Resize((int)Number(words[1]), (int)Number(words[2])); break;
            case "wait":
                StandIn.Run(Number(words[1]));
                // Everything heard since the last report, the frames of press and click included.
                var heard = StandIn.Heard.Skip(reported).GroupBy(name => name)
                    .Select(group => group.Key + " ×" + group.Count()).ToArray();
                reported = StandIn.Heard.Count;
                // Groups keep first-heard order: Fusil, Fusil, Impact, Fusil prints "heard: Fusil
                // ×3, Impact ×1".
                Console.WriteLine("heard: " + (heard.Length == 0 ? "nothing" : string.Join(", ", heard)));
                break;
            case "press": StandIn.Press(Key(words[1])); break;
            case "hold": StandIn.Hold(Key(words[1])); break;
            case "release": StandIn.Release(Key(words[1])); break;
            case "mouse": StandIn.Mouse(Number(words[1]), Number(words[2])); break;
            case "click": StandIn.Click(Number(words[1]), Number(words[2])); break;
            case "focus":
                if (words[1] != "on" && words[1] != "off") throw new ArgumentException(words[1]);
                StandIn.Focus(words[1] == "on");
                break;
            case "screen":
                foreach (ScreenItem item in StandIn.Shown) Console.WriteLine("  " + item);
                break;
            default: throw new ArgumentException(words[0]);
        }
    }
}
