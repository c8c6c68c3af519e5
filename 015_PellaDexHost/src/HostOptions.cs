/*
 * Turns the host's command-line arguments into one HostOptions value in a single left-to-right
 * pass. Parse matches each flag, checks the value or values after it, stores them through private
 * setters, then skips past those values. The first unknown flag or bad value writes one error line
 * and makes Parse return null. Click and key flags append script steps in command-line order,
 * while any other repeated flag overwrites its earlier value.
 */
using System.Globalization;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>
/// Command-line configuration for the host executable: bounded-mode options
/// (<c>--exit-after-ms</c>, <c>--click</c>, <c>--key</c>, <c>--script</c>,
/// <c>--headless</c>, <c>--screenshot</c>), the data converter
/// (<c>--import</c>, <c>--upscale</c>), headless match control
/// (<c>--seed</c>, <c>--replay-out</c>, <c>--verify-replay</c>,
/// <c>--soak</c>), and media flags (<c>--no-movies</c>, <c>--ffmpeg</c>) —
/// each keeping its default (1234-seed, 30 stars, 4 players,
/// difficulty 3).
/// </summary>
internal sealed record HostOptions
{
	public int? ExitAfterMilliseconds { get; private set; }

	public string? ImportFrom { get; private set; }

	public string? ImportTo { get; private set; }

	public string? UpscaleData { get; private set; }

	public string? Ffmpeg { get; private set; }

	public string? Screenshot { get; private set; }

	public bool NoMovies { get; private set; }

	/// <summary>
	/// Collects --click and --key steps in the order given; unlike the other options, repeats add
	/// rather than replace.
	/// </summary>
	public List<ScriptStep> Script { get; } = [];

	public int? HeadlessTicks { get; private set; }

	public uint Seed { get; private set; } = 1234;

	public int Stars { get; private set; } = 30;

	public int Players { get; private set; } = 4;

	public int Difficulty { get; private set; } = 3;

	/// <summary>
	/// Stays "replay.toml" unless --replay-out is given; ReplayOutGiven tells an explicit path
	/// apart from this default.
	/// </summary>
	public string? ReplayOut { get; private set; } = "replay.toml";

	public bool ReplayOutGiven { get; private set; }

	public string? VerifyReplay { get; private set; }

	public int? SoakTicks { get; private set; }

	/// <summary>
	/// True once --import has supplied its source path; Parse sets ImportTo in the same step.
	/// </summary>
	public bool IsImport => ImportFrom is not null;

	public string? Dedicated { get; private set; }

	public string ServerName { get; private set; } = "PellaDex Server";

	public string? RoomName { get; private set; }

	public string RoomPassword { get; private set; } = "";

	public int Opponents { get; private set; } = 2;

	/// <summary>
	/// --min-players rejects values below 1, so this is always at least 1.
	/// </summary>
	public int MinPlayers { get; private set; } = 2;

	/// <summary>
	/// Filled from --mods by splitting on commas, trimming each entry and dropping empty ones, so
	/// "a, ,b" becomes [a, b].
	/// </summary>
	public IReadOnlyList<string> Mods { get; private set; } = [];

	/// <summary>Parses <paramref name="args"/>; reports problems to <paramref name="errors"/>.</summary>
	public static HostOptions? Parse(string[] args, TextWriter errors)
	{
		var o = new HostOptions();

		for (var i = 0; i < args.Length; ++i)
		{
			// Null on the last argument, so any value-taking flag placed last fails its guard and
			// is reported as malformed.
			var next = i + 1 < args.Length ? args[i + 1] : null;

			// Each arm's guard validates the value before Set runs the assignment; a failing guard
			// drops to the default arm, so nothing is stored for that flag.
			var ok = args[i] switch
			{
				"--exit-after-ms" when Number(next) is { } n => Set(() => o.ExitAfterMilliseconds = n),
				"--import" when next is not null && i + 2 < args.Length => Set(() =>
				{
					// Takes the next two arguments, so "--import src dst" sets ImportFrom to src
					// and ImportTo to dst.
					o.ImportFrom = next;
					o.ImportTo = args[i + 2];
				}),
				"--ffmpeg" when next is not null => Set(() => o.Ffmpeg = next),
				"--upscale" when next is not null => Set(() => o.UpscaleData = next),
				"--screenshot" when next is not null => Set(() => o.Screenshot = next),
				"--no-movies" => Set(() => o.NoMovies = true),
				"--click" when ParsePoint(next) is { } p => Set(() => o.Script.Add(new ScriptStep(p.x, p.y))),
				"--key" when next is not null && ParseKey(next) is { } key => Set(() => o.Script.Add(new ScriptStep(0, 0, key))),
				"--headless" when Number(next) is { } n => Set(() => o.HeadlessTicks = n),
				"--seed" when Number(next) is { } s => Set(() => o.Seed = (uint)s),
				"--stars" when Number(next) is { } s => Set(() => o.Stars = s),
				"--players" when Number(next) is { } s => Set(() => o.Players = s),
				"--difficulty" when Number(next) is { } s => Set(() => o.Difficulty = s),
				"--replay-out" when next is not null => Set(() =>
				{
					o.ReplayOut = next;
					o.ReplayOutGiven = true;
				}),
				"--verify-replay" when next is not null => Set(() => o.VerifyReplay = next),
				"--soak" when Number(next) is { } t => Set(() => o.SoakTicks = t),
				"--dedicated" when next is not null => Set(() => o.Dedicated = next),
				"--name" when next is not null => Set(() => o.ServerName = next),
				"--mods" when next is not null => Set(
					() => o.Mods = [.. next.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]),
				"--room" when next is not null => Set(() => o.RoomName = next),
				"--password" when next is not null => Set(() => o.RoomPassword = next),
				"--opponents" when Number(next) is { } opp => Set(() => o.Opponents = opp),
				"--min-players" when Number(next) is { } mp && mp >= 1 => Set(() => o.MinPlayers = mp),
				_ => false,
			};

			// Parsing stops at the first failure, and values already read are discarded with the
			// null result.
			if (!ok)
			{
				errors.WriteLine($"Unknown or malformed argument: {args[i]}");
				return null;
			}

			// --no-movies takes no value; every other option consumes one or two.
			i += args[i] switch
			{
				"--import" => 2,
				"--no-movies" => 0,
				_ => 1,
			};
		}

		return o;
	}

	/// <summary>
	/// Lets an assignment serve as a switch-arm expression: it runs the action and always reports
	/// success.
	/// </summary>
	private static bool Set(Action apply)
	{
		apply();
		return true;
	}

	/// <summary>
	/// NumberStyles.None accepts only plain digits, so "-5", " 7" and "+3" give null, as does
	/// anything above int.MaxValue; every numeric option is therefore non-negative, and --seed tops
	/// out at 2147483647.
	/// </summary>
	private static int? Number(string? text) =>
		int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

	/// <summary>
	/// Accepts "Escape", "F1" to "F12", and "Ctrl+" followed by a function key; null for anything
	/// else makes --key report malformed input.
	/// </summary>
	private static UiCommand? ParseKey(string text)
	{
		if (text == "Escape")
		{
			return KeyMap.ToCommand(Sdl.Sdl.KeyEscape, 0);
		}

		if (text.StartsWith("Ctrl+", StringComparison.Ordinal))
		{
			// The digits after "Ctrl+F" give the number, so "Ctrl+F5" yields n = 5, code
			// 1073741881 + 5 = 1073741886, with modifier 192; "Ctrl+Escape" has none.
			if (ParseKey(text[5..]) is { } inner
				&& int.TryParse(text.AsSpan(6), CultureInfo.InvariantCulture, out var n))
			{
				return KeyMap.ToCommand((uint)(1073741881 + n), Sdl.Sdl.ModCtrl);
			}
		}

		// "F13" and "F0" pass the length check but fail the 1 to 12 range.
		if (text.Length is 2 or 3 && text[0] == 'F'
			&& int.TryParse(text[1..], CultureInfo.InvariantCulture, out var fn) && fn is >= 1 and <= 12)
		{
			return KeyMap.ToCommand((uint)(1073741881 + fn), 0);
		}

		return null;
	}

	/// <summary>
	/// Needs exactly two comma-separated non-negative integers: "100,40" gives (100, 40), while
	/// "100" or "100,40,5" give null.
	/// </summary>
	private static (int x, int y)? ParsePoint(string? text)
	{
		if (text?.Split(',') is [var xs, var ys]
			&& Number(xs) is { } x
			&& Number(ys) is { } y)
		{
			return (x, y);
		}

		return null;
	}
}
