// The start: a console host on the stand-in game. It loads the mod, runs the commands of the file named on the
// command line (or of standard input), one a line, "#" starting a comment, and unloads the mod at the end.
using System;
using System.IO;
using System.Linq;
using KeybindFramework;
using Mafi.Core.Game;
using NekLite;

var host = new GameHost();
host.Load(typeof(NekLiteMod));
using TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
// Reads until ReadLine returns null at the end of input, taking each line as one command.
for (string? line = input.ReadLine(); line is not null; line = input.ReadLine())
{
    // Everything from the first '#' on is dropped, then spaces and tabs split the rest with no
    // empty words: "item a  b # note" gives item, a, b.
    string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    // Blank and comment-only lines have no words and are skipped without an echo.
    if (words.Length == 0) { continue; }
    Console.WriteLine("> " + string.Join(" ", words));
    // Rejoins the words from index from with single spaces, so titles and button texts may hold
    // spaces; past the end it gives an empty string.
    string Rest(int from) => string.Join(" ", words.Skip(from));
    // Fixed argument words are read by index, so a command with too few of them throws and ends
    // the run.
    switch (words[0])
    {
        case "menu": host.AddMenu(words[1], Rest(2)); break;
        case "submenu": host.AddSubmenu(words[1], words[2], Rest(3)); break;
        case "item": host.AddItem(words[1], words[2], words[3], words[4], Rest(5)); break;
        case "hide": host.SetMenuVisible(words[1], false); break;
        case "show": host.SetMenuVisible(words[1], true); break;
        case "lock": host.SetLocked(words[1], true); break;
        case "unlock": host.SetLocked(words[1], false); break;
        case "wait": host.Wait(float.Parse(words[1])); break;
        case "bind":
            // The fifth word is optional and defaults to "None"; a false result is reported as a
            // line, not thrown.
            if (!KeybindFrameworkApi.Rebind(words[1], words[2], words[3], words.Length > 4 ? words[4] : "None"))
            { Console.WriteLine($"No binding '{words[2]}' on page '{words[1]}'."); }
            break;
        case "press": host.Press(words[1]); break;
        case "capture": host.Capture(words[1]); break;
        case "open": host.Open(words[1]); break;
        case "close": host.Close(words[1]); break;
        case "pages":
            // Each of the three pages is rendered only once it is registered; before that a
            // placeholder line is printed.
            foreach (string page in new[] { "nek-lite", "nek-lite.submenus", "nek-lite.mod-menus" })
            {
                Console.WriteLine(KeybindFrameworkApi.IsModRegistered(page) ? new KeybindTabBody().Render(page) : $"== {page}: not registered ==");
            }
            break;
        case "label": Console.WriteLine($"Toolbar button '{words[1]}' shortcut: '{host.Label(words[1])}'"); break;
        case "controls": Console.WriteLine("Controls: " + host.Controls()); break;
        case "click":
            if (!host.Click(Rest(1))) { Console.WriteLine($"No open window has a button '{Rest(1)}'."); }
            break;
        case "restart": host.Restart(); break;
        default: Console.WriteLine($"Unknown command '{words[0]}'."); break;
    }
}
// Reached only when the input ends without an exception.
host.Unload();
