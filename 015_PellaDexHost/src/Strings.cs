/*
 * Keeps the host's user-facing text as compile-time string constants, some joined from two
 * literals with +, which still yields one constant. Most are composite format templates whose {0},
 * {1}... slots are filled by string.Format where they are used, as the soak runner does with its
 * Soak entries. The caller must pass at least one more argument than the highest slot index, or
 * string.Format throws a FormatException. The rest are plain text shown as they are.
 */
namespace PellaDex.Host;

/// <summary>The host's own strings: what it says in its console, its crash box and its update messages.</summary>
internal static class Strings
{
	public const string WindowTitle = "PellaDex";
	public const string Organization = "PellaDex";
	public const string SaveFailed = "Could not save or delete the game {0}: {1}";
	public const string LoadFailed = "Could not load the game {0}: {1}";
	public const string ConfigBroken = "Could not read the config file {0} ({1}); using the defaults.";
	public const string SdlInitFailed = "Could not start SDL: {0}";
	public const string WindowFailed = "Could not open the game window: {0}";
	public const string CarryOverFailed = "Could not copy the old settings and saves from {0}: {1}";
	public const string BadArgument = "Unknown or malformed argument: {0}";
	public const string NoData = "No imported game data in {0}. Start the game once to import it from your GOG copy, " +
		"or import it with --import (your GOG game folder or offline installer) and a folder.";
	public const string InstallerFilter = "GOG installer";
	public const string RendererFailed = "Could not start drawing: {0}";
	public const string MovieMissing = "Movie not found: {0}";
	public const string Upscaled = "Pictures remade at 2x: {0}";
	public const string DedicatedBadAddress = "--dedicated wants a lobby address, host or host:port, not \"{0}\"";
	public const string DedicatedNoLobby = "The lobby did not take the server in: {0}";
	public const string DedicatedNoAnswer = "no answer";
	public const string DedicatedRoomSuffix = "'s game";
	public const string DedicatedOpen = "Room \"{0}\" is open; the game starts when {1} or more players are in and ready.";
	public const string DedicatedStarted = "The game has started: {0} players, {1} stars.";
	public const string DedicatedOver = "The game is over at tick {0}.";
	public const string DedicatedEmpty = "Every player has left; stopping.";
	public const string DedicatedReplay = "Replay written to {0} ({1} steps).";
	public const string SpeciesUnreadable = "Designed species could not be read from {0}: {1}";
	public const string SpeciesUnwritable = "Designed species could not be written to {0}: {1}";
	/// <summary>
	/// The :x16 specifier writes the hash in lowercase hexadecimal, padded with zeros to 16 digits,
	/// so a hash of 255 reads 00000000000000ff. It suits only integer arguments.
	/// </summary>
	public const string HeadlessDone = "Played {0} ticks, last state hash {1:x16}, replay written to {2}";
	/// <summary>
	/// Both hashes use the same x16 form as the headless summary, so the expected and actual values
	/// line up digit for digit.
	/// </summary>
	public const string ReplayDiverged = "Replay differs at tick {0}: expected {1:x16}, got {2:x16}";
	public const string ReplayMatched = "Replay matches for all {0} ticks";
	/// <summary>
	/// Filled as tick, wars, alliances and battles: 40000, 2, 1, 7 gives "tick 40000: 2 wars, 1
	/// alliances, 7 battles so far". The counts are printed as given, so the plural words stay the
	/// same for 1.
	/// </summary>
	public const string SoakTick = "tick {0}: {1} wars, {2} alliances, {3} battles so far";
	/// <summary>
	/// Takes nine slots, 0 to 8, matching the nine arguments the soak report passes. The two
	/// leading spaces indent each player line under its tick line. Slot {8} is the treaty list,
	/// already joined with spaces, such as "W 4 -".
	/// </summary>
	public const string SoakPlayer = "  player {0} {1}: colonies {2}, fleets {3}, ships {4}, techs {5}, money {6}, " +
		"missions {7}, treaties {8}";
	/// <summary>
	/// Carries only the tick, not which player went out. The soak runner writes it each time the
	/// count of eliminated players changes between steps.
	/// </summary>
	public const string SoakEliminated = "tick {0}: a player is eliminated";
	public const string SoakOver = "Game over at tick {0}";
	public const string SoakNotOver = "Not over after {0} ticks";
	public const string CrashTitle = "PellaDex stopped";
	/// <summary>
	/// The \n escapes leave a blank line between the problem text and the pointer to its details.
	/// </summary>
	public const string CrashMessage = "PellaDex ran into a problem and has to close:\n\n{0}\n\n" +
		"The details are in {1}. Please include that file if you report this.";
	public const string CrashUnknown = "an unknown error";
	public const string CrashNoLog = "the console (no log file could be written)";
	public const string ImportFrom = "Importing from {0} into {1}";
	public const string UpdateChecking = "Checking for updates...";
	public const string UpdateNewest = "It is the newest.";
	public const string UpdateFound = "PellaDex {0} is out.";
	public const string UpdatePreReleaseFound = "PellaDex {0} (a pre-release) is out.";
	public const string UpdateCheckFailed = "Could not check for updates: {0}";
	/// <summary>
	/// The % after {1} is plain text, so with 42 as that argument the line ends "... 42%".
	/// </summary>
	public const string UpdateDownloading = "Downloading PellaDex {0}... {1}%";
	public const string UpdateInstalling = "Installing PellaDex {0}...";
	public const string UpdateCancelled = "The update was cancelled; nothing changed.";
	public const string UpdateFailed = "The update did not go in, and nothing changed: {0}";
	public const string UpdateNotWritable = "PellaDex cannot change the folder it is installed in. Download the update " +
		"from {0} instead.";
	public const string UpdatePackaged = "This copy of PellaDex came from a {0} package. Install PellaDex {1} the way " +
		"you installed it.";
	public const string UpdatePackagedFlatpak = "This copy of PellaDex is a Flatpak, so your system brings PellaDex {0}: " +
		"through your software center's updates, or run flatpak update.";
	public const string UpdatePackagedDeb = "This copy of PellaDex came from its .deb package, so your system's updates " +
		"bring PellaDex {0}: Software Updater, or sudo apt update && sudo apt upgrade.";
	public const string FlatpakNoMonitor = "the Flatpak portal gave no update monitor";
	public const string FlatpakNothingNew = "the Flatpak repository has nothing newer yet; it may still be on its way " +
		"there, so try again in a few minutes";
	public const string FlatpakFailed = "the Flatpak portal could not install it";
	public const string UpdateFlatpakFailed = "The update did not go in, and nothing changed: {0}. Update PellaDex with " +
		"your package manager instead: your software center's updates, or run flatpak update.";
	public const string InstallWatchFailed = "Not watching for updates installed outside the game: {0}";
	public const string UpdateBadDownload = "the download does not match the release (its size or SHA-256 differs)";
	public const string UpdateBadBundle = "the download is not an PellaDex bundle";
	public const string UpdateRestartFailed = "Could not start the updated game: {0}";
	public const string UpdateRestartYourself = "The update is in place. Close PellaDex and start it again.";
}
