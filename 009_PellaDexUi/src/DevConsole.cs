/*
 * Runs a text console over the game: Typed and Key build an input line, Return hands it to Run,
 * and Run either changes a display preference, reports on the running session or sends a cheat
 * command for a player. Every reply goes through Say into a capped output list, and Draw paints
 * the last dozen lines plus the prompt across the top of the frame while Open is set. Cheat
 * commands and devwindow run only after "cheats on" and only while the app has a session.
 */
using System.Globalization;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Players;
using PellaDex.Sim.Time;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui;

/// <summary>The in-game developer console.</summary>
public sealed class DevConsole(UiApp app)
{
  /// <summary>
  /// Draw sizes the panel from these: 12 * (12 + 1) + 6 = 162 pixels tall, room for twelve output
  /// lines and the prompt.
  /// </summary>
  private const int Lines = 12;
  private const int LineHeight = 12;
  private const int MaxInput = 60;

  // White on black; the prompt marker has a colour of its own.
  private const byte Back = 0, Ink = 255, Prompt = 22;

  /// <summary>
  /// Each cheat command and the cheat it requests.
  /// </summary>
  private static readonly Dictionary<string, Cheat> _cheats = new(StringComparer.OrdinalIgnoreCase)
  {
    ["money"] = Cheat.GiveLotsOfMoney,
    ["buildall"] = Cheat.BuildAll,
    ["kill"] = Cheat.KillPlayer,
    ["research"] = Cheat.ResearchAll,
    ["spies"] = Cheat.EspionageSucceeded,
    ["ships"] = Cheat.MoreShips,
    ["colonize"] = Cheat.ColonizeSectors,
    ["explore"] = Cheat.ExploreAll,
    ["planetcombat"] = Cheat.PlanetCombat,
    ["fleetcombat"] = Cheat.FleetCombat,
    ["synctest"] = Cheat.SpecialTest,
  };

  /// <summary>
  /// <c>true</c> while the console is shown.
  /// </summary>
  public bool Open { get; private set; }

  /// <summary>
  /// Whether typed cheat commands do anything; set by <c>cheats on</c> and
  /// <c>cheats off</c>.
  /// </summary>
  public bool CheatsOn { get; internal set; }

  /// <summary>The line being typed.</summary>
  public string Input { get; private set; } = "";

  /// <summary>
  /// Starts with one greeting line; Say keeps it at no more than 100 entries.
  /// </summary>
  private readonly List<string> _output = ["PellaDex console. Type help."];

  public IReadOnlyList<string> Output => _output;

  public void Toggle() => Open = !Open;

  public void Close() => Open = false;

  /// <summary>
  /// A non-printable key. Backspace and Return are the only keys the console
  /// reads other than text.
  /// </summary>
  public void Key(UiKey key)
  {
    // Any key other than these two leaves Input untouched.
    switch (key)
    {
      case UiKey.Backspace:
        if (Input.Length > 0) Input = Input[..^1];
        break;
      case UiKey.Return:
        // A Return on a blank or all-space line only clears the input; a non-blank line is echoed
        // with "> " before Run sees it.
        string line = Input.Trim();
        Input = "";
        if (line.Length > 0)
        {
          Say("> " + line);
          Run(line);
        }
        break;
    }
  }

  public void Typed(char c)
  {
    // A backtick or control character is never added, and once Input holds 60 characters further
    // typing is dropped.
    if (c != '`' && !char.IsControl(c) && Input.Length < MaxInput) Input += c;
  }

  /// <summary>Runs one line.</summary>
  /// <remarks>
  /// Players are numbered from 0 here. A number that is negative or beyond the
  /// player list selects nobody and is reported.
  /// </remarks>
  public void Run(string line)
  {
    // Empty entries are removed, so "ships   2" gives two parts; only the command name is
    // lowercased, and the art, font and outline arguments are compared as typed.
    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string name = parts[0].ToLowerInvariant();

    GameSession? session = app.Session;
    // A case that returns has handled the line. A case that breaks falls through to the cheat
    // checks, which answer "Unknown command" because none of these names is a cheat. For example,
    // "cheats maybe", or "players" with no game running, gets that reply.
    switch (name)
    {
      case "art":
        if (parts.Length > 1 && parts[1] is "hd" or "classic")
        {
          // "hd" stores 1 and "classic" stores 0.
          app.Preferences.Set("UpscaledArt", parts[1] == "hd" ? 1 : 0, true);
          Say("Set.");
          return;
        }
        break;
      case "font":
        if (parts.Length > 1 && parts[1] is "original" or "upscaled" or "modern")
        {
          // "original" stores 0, "upscaled" 1 and "modern" 2.
          app.Preferences.Set("TextFont",
            parts[1] == "original" ? 0 : parts[1] == "upscaled" ? 1 : 2, true);
          Say("Set.");
          return;
        }
        break;
      case "outline":
        if (parts.Length > 1 && parts[1] is "off" or "colors" or "colours" or "white")
        {
          // "off" stores 0, either spelling of colours stores 1, and "white" stores 2.
          app.Preferences.Set("TextOutline",
            parts[1] == "off" ? 0 : parts[1] is "colors" or "colours" ? 1 : 2, true);
          Say("Set.");
          return;
        }
        break;
      case "fps":
        // A FrameMs of 20 reports "50.0 fps (20.0 ms a frame)"; zero or less reports that there is
        // no frame time and skips the division.
        Say(app.FrameMs > 0
          ? string.Format(CultureInfo.InvariantCulture, "{0:0.0} fps ({1:0.0} ms a frame)",
            1000.0 / app.FrameMs, app.FrameMs)
          : "No frame time yet.");
        return;
      case "gallery":
        // Toggle flips Open, hiding the console before the gallery is shown.
        Toggle();
        PellaDex.Ui.Forms.GalleryModel.Show(app);
        return;
      case "help":
        Say("help, players, hash, fps, cheats on, cheats off, devwindow, gallery, art hd|classic, font original|upscaled|modern, outline off|colors|white");
        Say("cheats: money buildall kill research spies ships colonize explore planetcombat fleetcombat synctest [player number]");
        return;
      case "cheats":
        if (parts.Length > 1 && parts[1].Equals("on", StringComparison.OrdinalIgnoreCase))
        {
          CheatsOn = true;
          Say("Cheats on.");
          return;
        }
        if (parts.Length > 1 && parts[1].Equals("off", StringComparison.OrdinalIgnoreCase))
        {
          CheatsOn = false;
          Say("Cheats off.");
          return;
        }
        break;
      case "players":
        if (session is not null)
        {
          foreach (Player p in session.Game.Players)
            Say(string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}{3}", p.Index, p.Name,
              p == session.Local ? " (you)" : "", p.Eliminated ? " (eliminated)" : ""));
          return;
        }
        break;
      case "hash":
        if (session is not null)
        {
          Say(session.Game.Hash().ToString("x16", CultureInfo.InvariantCulture));
          return;
        }
        break;
    }

    // The checks run in this order: unknown name, cheats off, no session. So devwindow, like every
    // cheat, needs cheats on and a running game.
    if (!_cheats.ContainsKey(name) && name != "devwindow")
    {
      Say("Unknown command. Type: help");
      return;
    }
    if (!CheatsOn)
    {
      Say("Cheats are off. Type: cheats on");
      return;
    }
    if (session is null)
    {
      Say("No game is running.");
      return;
    }
    if (name == "devwindow")
    {
      Close();
      app.Switch(ScreenMode.Developer, true);
      return;
    }

    // With no number the cheat targets the local player. With three players, "ships 2" targets
    // Players[2], while "ships 3" or "ships x" is refused.
    Player target = session.Local;
    if (parts.Length > 1)
    {
      if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
        || i < 0 || i >= session.Game.Players.Count)
      {
        Say("No such player. Type: players");
        return;
      }
      target = session.Game.Players[i];
    }
    // Sending through the session routes the cheat over the link when one is set. The events it
    // returns are passed to the app.
    app.GameEvents(session.Send(new Sim.Commands.CheatCommand(target.Index, _cheats[name])));
    Say(string.Format(CultureInfo.InvariantCulture, "{0} for {1}.", name, target.Name));
    // synctest also prints the game's digest.
    if (_cheats[name] == Cheat.SpecialTest)
      Say(session.Game.Hash().ToString("x16", CultureInfo.InvariantCulture));
  }

  private void Say(string text)
  {
    _output.Add(text);
    // Once the list passes 100 entries, the oldest one is dropped.
    if (_output.Count > 100) _output.RemoveAt(0);
  }

  public void Draw(Framebuffer target, UiAssets assets)
  {
    if (!Open) return;
    BitmapText font = assets.Fonts.ForIndex(1);
    int height = LineHeight * (Lines + 1) + 6;
    target.FillRect(0, 0, target.Width, height, Back);
    target.FillRect(0, height, target.Width, 1, Prompt);

    // Only the newest Lines entries are drawn. With 30 entries, 18 are skipped; with fewer than
    // twelve, all are drawn from the top.
    List<string> lines = [.. _output.Skip(Math.Max(0, _output.Count - Lines))];
    for (int i = 0; i < lines.Count; i++)
      font.Draw(target, lines[i], 4, 2 + (i + 1) * LineHeight, 0, 0, Ink, Back);
    font.Draw(target, "] " + Input + "_", 4, height - 4, 0, 0, Prompt, Back);
  }
}
