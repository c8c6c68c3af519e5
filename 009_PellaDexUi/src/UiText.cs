/*
 * Holds, as compile-time constants, the English interface text that screens show or format,
 * grouped by name prefix: menus, options, tooltips, the lobby and rooms, save loading, the
 * console, updates and mod syncing. Entries with {0}-style placeholders are composite format
 * strings, so formatting one with string.Format and fewer arguments than its highest index plus
 * one throws a FormatException. Entries with no braces can be shown as they are. The one method,
 * PlanName, returns the plan name a player typed and otherwise reads table 103, at the plan's
 * slot, from the shared UiAssets string table.
 */
using PellaDex.Data.Views;
using PellaDex.Sim.Players;

namespace PellaDex.Ui;

/// <summary>Interface text the original string tables and view files never held.</summary>
internal static class UiText
{
    /// <summary>The fallback for a player with neither a name nor an address.</summary>
    public const string DefaultPlayerName = "Commander";

    /// <summary>The lobby's name in the chat log: its messages have no player behind them.</summary>
    public const string ChatServer = "Server";

    public const string MenuOptions = "Options";

    /// <summary>The colony detail's rating line. Arguments: attack, defense.</summary>
    public const string ColonyRating = "+{0} ATK  +{1} DEF";

    /// <summary>
    /// The % after {0} is literal text, not a percent format specifier, so the argument is shown as
    /// given: 75 reads "Star speed: 75%", while 0.75 would read "Star speed: 0.75%".
    /// </summary>
    public const string OptionsStarSpeed = "Star speed: {0}%";
    /// <summary>
    /// Built from three literals joined at compile time; each piece before the last ends in a
    /// space, and dropping one would run two words together. It has no placeholders and ends in a
    /// yes-or-no question.
    /// </summary>
    public const string FixesQuestion =
        "PellaDex can fix bugs to the original game, such as ships given to the computer never reaching it, " +
        "trades of over 21 ships losing some, and fast shots missing planets. Turn on all the fixes?";
    /// <summary>
    /// Two literals joined at the trailing space after "on or off", with no arguments to format.
    /// </summary>
    public const string FixesNote =
        "They apply to new games; a game already started keeps its rules. Each fix can be turned on or off " +
        "in Options, GAME. Network games use the host's.";

    /// <summary>
    /// Every Tip constant uses this layout: a short heading, a single \n, then one paragraph. The
    /// paragraph's pieces are joined at trailing spaces, so the text before the first newline here
    /// is exactly "Imperial Treasury".
    /// </summary>
    public const string TipTreasury =
        "Imperial Treasury\n" +
        "Your money. Each year it gains your net income. If it runs out, " +
        "construction subsidies are cut first, then research, espionage and construction spending, " +
        "and upkeep left unpaid damages your ships and orbitals.";
    public const string TipAnnualIncome =
        "Annual Income\n" +
        "What your colonies earn in a year, less the upkeep of your orbitals and shipyards. " +
        "It grows with population, wealth rating and finance improvements, and with trade treaties.";
    public const string TipResearchSpending =
        "Research spending\n" +
        "How much of the upkeep of your research improvements you pay, 0 to 100%. Your colonies " +
        "make that share of their research points, which discover new technologies.";
    public const string TipEspionageSpending =
        "Espionage spending\n" +
        "How much of the upkeep of your espionage improvements you pay, 0 to 100%. Your colonies " +
        "make that share of their espionage points, which pay for spy missions and guard against " +
        "other empires' spies.";
    public const string TipConstructionSpending =
        "Construction spending\n" +
        "How much of the upkeep of your construction improvements you pay, 0 to 100%. Your colonies " +
        "make that share of their construction points, which build ships, orbitals and improvements.";
    /// <summary>
    /// The rate of 20 credits a point is fixed text, not an argument, so the sentence stays the
    /// same whatever a subsidy costs elsewhere; by its wording, 5 points would cost 100 credits a
    /// year.
    /// </summary>
    public const string TipSubsidyCost =
        "CP Subsidy Cost\n" +
        "What you pay in a year to buy construction points at your colonies, 20 credits for each " +
        "point. Bought points build that colony's ships, orbitals and improvements sooner. Set it " +
        "for a colony on its planet screen (F7). When money runs short, subsidies are cut first.";
    public const string TipFleetCost =
        "Fleet Cost\n" +
        "The yearly upkeep of your ships. When the treasury cannot pay it, ships are damaged " +
        "and can be lost.";
    public const string TipNetIncome =
        "Net Income\n" +
        "What the treasury gains, or loses when negative, in a year: income less spending, subsidies " +
        "and all upkeep.";
    public const string TipFilters =
        "Display Filters\n" +
        "Which planets the list below shows: by how well your species can live there (Good, Fair, " +
        "Bad) and by status (your Colonized planets, Explored planets with no colony).";
    public const string TipDomesticAdvisor =
        "Domestic advisor\n" +
        "Their skill raises every colony's construction. REPLACE picks another.";
    public const string TipEmpire =
        "Empire\n" +
        "Who the colony belongs to. Click a caption to sort the planets by it.";
    public const string TipPlanet =
        "Planet\n" +
        "The planet's name. Click a column to pick its planet; double click to see its surface.";
    /// <summary>
    /// The three grades follow from two conditions, as the text states: both met gives good, one
    /// gives fair, neither gives bad.
    /// </summary>
    public const string TipHabitability =
        "Habitability\n" +
        "How well your species can live there: good with breathable air and a tolerable temperature, " +
        "fair with one of the two, bad with neither. It sets how many people the planet holds and " +
        "how fast they grow.";
    public const string TipWealth =
        "Wealth Rating\n" +
        "The planet's riches: the income its people make is multiplied by it.";
    public const string TipPopulation =
        "Population\n" +
        "People now and the most the planet holds, and how much they grow in a year. People make " +
        "the colony's income, research, espionage and construction.";
    public const string TipColonyIncome =
        "Income\n" +
        "What the colony earns in a year, less the upkeep of its orbitals.";
    public const string TipColonyEspionage =
        "Espionage\n" +
        "The colony's espionage points in a year: they pay for spy missions and guard against other " +
        "empires' spies. Measured against your empire's people, so it can read below zero.";
    public const string TipColonyResearch =
        "Research\n" +
        "The colony's research points in a year, toward new technologies.";
    public const string TipColonyConstruction =
        "Construction\n" +
        "The colony's construction points in a year. They go to its shipyard first, then to repairing " +
        "and building orbitals, then to its improvements in plan order.";
    /// <summary>
    /// This repeats TipSubsidyCost's rate of 20 credits a point as fixed text, so the two strings
    /// read consistently only if they are edited together.
    /// </summary>
    public const string TipColonySubsidy =
        "CP Subsidy\n" +
        "Buys this colony construction points with money: each point adds one construction point a " +
        "year, on top of what its people make, for 20 credits a year. Its shipyard, orbitals and " +
        "improvements get built sooner. The points do not depend on its population or your " +
        "Construction spending. When money runs short, subsidies are cut first.";
    public const string TipProject =
        "Project\n" +
        "The colony's plan: which improvements it builds first. The arrows step through Quickest, " +
        "Population, Construction, Research, Espionage and Finance.";
    public const string TipSurfaceHabitability =
        "Wealth and habitability\n" +
        "The planet's wealth rating multiplies the income its people make. The face shows how well " +
        "your species can live there.";
    public const string TipNetIncomeSurface =
        "Annual Income\n" +
        "Your empire's net income in a year (the Domestic Policy screen's Net Income), after this " +
        "colony's subsidy and all other spending.";
    public const string TipOrbitals =
        "Orbitals\n" +
        "The defenses and stations the colony has: fighter and missile bases, battle stations, mine " +
        "fields, academies and shipyards. Build them from the Sector Display's planet panel.";
    public const string TipWorkQueue =
        "Construction queue\n" +
        "What the colony builds: its shipyard's ship or a repair first, then its improvements in plan " +
        "order. EXTEND LIST shows the whole list.";
    public const string TipColonyArrows =
        "Colonies\n" +
        "Step through your colonies.";
    /// <summary>
    /// Takes one argument: a license name X formats as "License: X".
    /// </summary>
    public const string LicensesLicense = "License: {0}";
    public const string MenuLicenses = "Licenses";
    /// <summary>The load-game warning's first line: every game is played with the running mods.</summary>
    public const string SaveModsHeading = "Mods not loaded";

    /// <summary>The load-game warning's line for a running mod the save was not played with.</summary>
    public const string SaveModsChangedHeading = "Mods changed since this save";

    /// <summary>Arguments: name, version, the states below.</summary>
    public const string SaveModMissing = "{0} {1}: not turned on";
    /// <summary>
    /// Takes the same two arguments as SaveModMissing, name then version; only the state wording
    /// after the colon differs.
    /// </summary>
    public const string SaveModMissingUnknown = "{0} {1}: not in the mods folder";
    /// <summary>
    /// Takes three arguments, in a different order from the two lines above: name, then the version
    /// the save was made with, then the one turned on. Given "Foo", "1.0" and "1.2", it reads "Foo:
    /// saved with 1.0, 1.2 is turned on".
    /// </summary>
    public const string SaveModVersion = "{0}: saved with {1}, {2} is turned on";
    public const string SaveModsBlocked = "Turn them on in Options, MODS, to load this game.";

    /// <summary>The row a save is listed by when it was played with mods not running.</summary>
    public const string SaveNeedsMods = "{0} cannot be loaded: it was played with mods that are not turned on ({1}).";
    /// <summary>
    /// As with star speed, the % is literal, so the volume goes in as a whole number: 80 reads
    /// "Master volume: 80%".
    /// </summary>
    public const string OptionsMasterVolume = "Master volume: {0}%";

    /// <summary>
    /// The three channel lines share the master line's pattern of one argument and a literal
    /// percent sign.
    /// </summary>
    public const string OptionsMusicVolume = "Music: {0}%";
    public const string OptionsEffectsVolume = "Sound effects: {0}%";
    public const string OptionsVoicesVolume = "Voices: {0}%";
    /// <summary>
    /// The three font choices match, in order, the console words font original|upscaled|modern
    /// listed in ConsoleHelp.
    /// </summary>
    public const string OptionsFontOriginal = "The game's own";
    public const string OptionsFontUpscaled = "The game's own, upscaled";
    public const string OptionsFontModern = "Modern";
    /// <summary>
    /// The outline choices match, in order, the console words outline off|colors|white; the first
    /// one reads "None" where the console word is "off".
    /// </summary>
    public const string OptionsOutlineNone = "None";
    public const string OptionsOutlineColors = "Black, keeping colors";
    public const string OptionsOutlineWhite = "Black, white text";

    /// <summary>The three network games a lobby offers: play over the LAN, host a room on the public
    /// lobby server, host one on a private lobby.</summary>
    public const string MenuLan = "LAN (TCP/IP)";
    public const string MenuPublicLobby = "Public Lobby";
    public const string MenuPrivateLobby = "Private Lobby";
    public const string MenuPreviousMenu = "Previous Menu";
    /// <summary>
    /// The LAN heading copies MenuLan's text exactly, while the public and private headings are
    /// upper case, unlike their menu labels.
    /// </summary>
    public const string LobbyLanHeading = "LAN (TCP/IP)";
    public const string LobbyPublicHeading = "PUBLIC LOBBY";
    public const string LobbyPrivateHeading = "PRIVATE LOBBY";
    public const string LobbyLanHelp =
        "Lobbies on this network are listed as they answer. Pick one, give the name the others will " +
        "see you by, then CONNECT.";
    public const string LobbyPublicHelp =
        "Give the name the others will see you by, then CONNECT.";
    /// <summary>
    /// Lists the same three address forms as LobbyPrivateLabel below, so the two texts stay
    /// consistent only when they are edited together.
    /// </summary>
    public const string LobbyPrivateHelp =
        "Type the lobby's address or DNS name, as host, host:port or wss://host, and the name the others " +
        "will see you by. Then CONNECT.";
    /// <summary>
    /// Ends in a space, so text appended directly after it stays separated.
    /// </summary>
    public const string LobbyPublicLine = "Lobby: ";
    public const string LobbyPrivateLabel = "Lobby address: host, host:port, or wss://host";
    public const string LobbyPickOne = "Pick a lobby from the list first.";
    /// <summary>
    /// Ends in ": " so that a reason appended to it reads as one line; LobbyCannotReach below ends
    /// the same way.
    /// </summary>
    public const string LobbyNoScan = "Cannot look for lobbies on this network: ";
    /// <summary>
    /// Takes four arguments: {0}, {1} and the bracketed count {2} are set apart by two spaces each,
    /// while {3} is appended with no separator of its own, and LobbyOtherVersion begins with its
    /// own two spaces. Given "A", "B", 3 and "", it reads "A  B  (3 in it)"; with LobbyOtherVersion
    /// as {3}, that same line ends "(3 in it)  another version".
    /// </summary>
    public const string LobbyFoundLine = "{0}  {1}  ({2} in it){3}";
    public const string LobbyOtherVersion = "  another version";
    public const string LobbyConnecting = "Connecting...";
    public const string LobbyCannotReach = "Could not reach the lobby: ";
    public const string LobbyBadAddress = "That is not an address.";
    public const string LobbyLost = "The connection to the lobby was lost.";
    public const string RoomsTitle = "ROOMS";
    /// <summary>
    /// Ends in a space, so appended text is separated from the word Host.
    /// </summary>
    public const string RoomHost = "Host ";
    public const string RoomPlayers = "Players";
    public const string RoomLocked = "Password";
    public const string RoomModsLabel = "Mods:";
    public const string RoomModsNone = "none";
    public const string Yes = "yes";
    public const string No = "no";
    /// <summary>
    /// Each mark starts with a space, so it can follow a name directly. Host1 plus RoomNameSuffix,
    /// with both marks, reads "Host1's game (password) (playing)".
    /// </summary>
    public const string RoomLockedMark = " (password)";
    public const string RoomPlayingMark = " (playing)";

    /// <summary>Added to the host's name to name a room.</summary>
    public const string RoomNameSuffix = "'s game";
    /// <summary>
    /// Member marks again carry their own leading separator; the ready mark uses a spaced dash
    /// where the others use parentheses.
    /// </summary>
    public const string RoomHostMark = " (host)";
    public const string RoomDesignedMark = " (designed)";
    public const string RoomReadyMark = " - ready";
    public const string RoomWaiting = "Waiting for everyone to be ready.";
    public const string RoomAllReady = "Everyone is ready. START when you are.";
    public const string RoomMemberHelp =
        "Mark yourself READY; the host starts the game.";
    public const string RoomStarting = "Starting the game...";

    /// <summary>Compact orbital lines and a slot event's unknown-planet label.</summary>
    public const string Unexplored = "Unexplored";

    public const string QuestionEnd = "?";

    /// <summary>How the work queue's next entries read after the head, and how the expanded list's
    /// classes read under their captions.</summary>
    public const string QueueSeparator = " / ";

    /// <summary>
    /// A colon and a space; by contrast, the QueueSeparator above puts a space on both sides of its
    /// slash, so joining "A" and "B" with it gives "A / B".
    /// </summary>
    public const string ClassSeparator = ": ";

    public const string ConsoleWelcome = "PellaDex console. Type help.";
    public const string OptionsNoMods = "No mods: put them in the mods folder beside the config file.";
    public const string PauseAsked = "Asking the other players to pause the game...";
    /// <summary>
    /// Takes one argument, the asking player's name, and ends in a question.
    /// </summary>
    public const string PauseVote = "{0} asks to pause the game. Do you agree?";
    public const string PauseDeclined = "The game goes on: not everyone agreed to pause.";
    /// <summary>
    /// Both arguments use the custom format 0.0, which rounds to one decimal place with the current
    /// culture's separator unless a provider is given: 59.94 and 16.683 give "59.9 fps (16.7 ms a
    /// frame)". The two values are separate arguments, so this text does not derive one from the
    /// other.
    /// </summary>
    public const string ConsoleFps = "{0:0.0} fps ({1:0.0} ms a frame)";
    public const string ConsoleNoFps = "No frame time yet.";

    /// <summary>The console's commands.</summary>
    public const string ConsoleHelp =
        "help, players, hash, fps, cheats on, cheats off, devwindow, gallery, art hd|classic, " +
        "font original|upscaled|modern, outline off|colors|white";

    /// <summary>The result-changing commands: accepted only after the host types cheats on,
    /// so a multiplayer game stays fair until then.</summary>
    public const string ConsoleCheatHelp =
        "cheats: money buildall kill research spies ships colonize explore planetcombat fleetcombat synctest [player number]";

    /// <summary>The one button an update notice offers.</summary>
    public const string NoticeOk = "OK";
    /// <summary>Installed outside a run.</summary>
    public const string UpdateInstalledOutside =
        "A new version of PellaDex was installed while the game was running. Restart now to use it?";
    /// <summary>Arguments: new version, running version.</summary>
    public const string UpdateOffer = "PellaDex {0} is out (you have {1}). Update now? The game restarts when it is done.";
    /// <summary>
    /// Upper case, like the other button words such as NoticeOk.
    /// </summary>
    public const string UpdateCancel = "CANCEL";
    /// <summary>Argument: the version being put in.</summary>
    public const string UpdateStarting = "Getting PellaDex {0}...";
    /// <summary>Argument: the running version.</summary>
    public const string UpdateRunning = "You have PellaDex {0}.";
    public const string ModsWaiting = "Asking the host for the room's mods...";
    public const string RoomModsHost = "The room plays your mods. Turn them on and off here; the players fetch them from you.";
    public const string RoomModsInStep = "You have the room's mods.";
    public const string RoomNoMods = "The room plays without mods.";
    public const string RoomModFetching = " (fetching)";
    public const string RoomSyncingMark = " (fetching mods)";

    /// <summary>Arguments: how many mods the host sent, then the KB received and the KB to come.</summary>
    public const string ModsFetching = "Fetching {0} mod(s) from the host: {1} of {2} KB";
    /// <summary>
    /// The percent sign is literal, so odds of 65 read "65%"; passing 0.65 would read "0.65%".
    /// </summary>
    public const string AttackOdds = "{0}%";

    /// <summary>Put on the info strip next to the menu's save command; argument is the saved game's id.</summary>
    public const string GameSavedNotice = "The game was saved as {0}.";
    public const string ConsoleCheatsOn = "Cheats on.";
    public const string ConsoleCheatsOff = "Cheats off.";
    /// <summary>
    /// Quotes the exact enabling words "cheats on", as they appear in ConsoleHelp.
    /// </summary>
    public const string ConsoleCheatsAreOff = "Cheats are off. Type: cheats on";
    public const string ConsoleNoGame = "No game is running.";
    /// <summary>
    /// Points to the players command, one of the words listed in ConsoleHelp; ConsoleUnknown below
    /// points to help the same way.
    /// </summary>
    public const string ConsoleNoPlayer = "No such player. Type: players";
    public const string ConsoleUnknown = "Unknown command. Type: help";
    /// <summary>
    /// Takes two arguments joined by " for " and closed by a period: "A" and "B" give "A for B.".
    /// </summary>
    public const string ConsoleDone = "{0} for {1}.";
    public const string ConsoleSet = "Set.";
    /// <summary>
    /// Suffixes with a leading space, to follow a player's entry directly.
    /// </summary>
    public const string ConsoleYou = " (you)";
    public const string ConsoleOut = " (eliminated)";

    public const string Plus = "+";
    /// <summary>
    /// LoadedGame ends in a space and LoadedGameEnd begins with one, so a name X placed between
    /// them reads "Loaded game X successfully."
    /// </summary>
    public const string LoadedGame = "Loaded game ";
    public const string LoadedGameEnd = " successfully.";

    /// <summary>A plan's display name: the one a player typed, or the built-in one.</summary>
    public static string PlanName(UiAssets assets, Player player, int slot) =>
        player.PlanNames[slot] ?? assets.Strings.Get(new TextRef(103, slot));
}
