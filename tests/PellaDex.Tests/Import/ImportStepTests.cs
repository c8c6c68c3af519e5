/*
 * Runs each import step on the fixture's game folder and reads the results back through the
 * project's own PNG, TOML, palette and font readers. It then compares them with values from the
 * fixture's OriginalFolder and Executable helpers. Each test asks NewFolder for a folder under its
 * own name. Tests on pictures and the upscale import palettes first, because those steps need the
 * palette list to choose and record a palette. The icon test patches its in-memory copy of the
 * executable bytes, not the file on disk.
 */
using PellaDex.Data.Import;
using PellaDex.Data.Install;
using PellaDex.Data.Png;
using PellaDex.Data.Resources;
using PellaDex.Data.Tables;
using PellaDex.Data.Text;
using PellaDex.Data.Toml;
using PellaDex.StandIn;

namespace PellaDex.Tests.Import;

/// <summary>Each step of the import, run directly on the stand-in game folder behind the install check.</summary>
public sealed class ImportStepTests(StandInGame game) : IClassFixture<StandInGame>
{
	[Fact]
	public void Palettes_are_written_as_jasc_files_named_by_their_ids()
	{
		string output = game.NewFolder("palettes");

		// The returned list is ordered by position, and position i is written as id 1000 + i;
		// palettes[3] and 1003.pal below are the same palette.
		var palettes = ArtImporter.ImportPalettes(game.Folder, output);

		Assert.Equal(15, palettes.Count);
		// An ordinal sort matches numeric order here only because every name from 1000.pal to
		// 1014.pal has four digits.
		Assert.Equal(Enumerable.Range(1000, 15).Select(id => $"{id}.pal"),
			Directory.GetFiles(Path.Combine(output, "palettes")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
		var read = JascPalette.Parse(File.ReadAllText(Path.Combine(output, "palettes", "1003.pal")));
		// Parsing the written text must give back the exact colours, so the JASC output loses
		// nothing.
		Assert.Equal(OriginalFolder.Palette(3), read.Colors);
		Assert.Equal(OriginalFolder.Palette(3), palettes[3].Colors);
	}

	[Fact]
	public void Pictures_become_paletted_pngs_in_the_palette_they_were_drawn_for()
	{
		string output = game.NewFolder("pictures");
		var palettes = ArtImporter.ImportPalettes(game.Folder, output);

		// The output subfolder is the image file's name in lower case, so Tech.img writes to
		// art/tech.
		var result = ArtImporter.ImportImageFile(Path.Combine(game.Folder, "Image", "Tech.img"), output, palettes);

		// Twenty pictures and the second part of picture 5.
		Assert.Equal(21, result.Pictures);
		// Zero means no picture's palette was left in doubt.
		Assert.Equal(0, result.UncertainPalettes);
		var index = TomlReader.Parse(File.ReadAllText(Path.Combine(output, "art", "tech", ArtImporter.PictureIndex)));
		var pictures = TomlReader.Tables(index, "picture").ToList();
		// The index stores palette ids, not list positions, hence the 1000 offset.
		Assert.All(pictures, p => Assert.Equal(1000 + OriginalFolder.PaletteOf("Tech"), TomlReader.Int(p, "palette")));
		// Picture 5 has a second part, so its file 5.1.png cannot be named by the id alone and is
		// flagged in the index.
		Assert.Single(pictures, p => p.ContainsKey("unreachable_by_id") && TomlReader.String(p, "file") == "5.1.png");

		var png = PngReader.Read(File.ReadAllBytes(Path.Combine(output, "art", "tech", "7.png")));
		Assert.Equal((32, 32), (png.Width, png.Height));
		Assert.Equal(OriginalFolder.Placeholder(7, 32, 32, OriginalFolder.PaletteOf("Tech")), png.Pixels);
		Assert.Equal(OriginalFolder.Palette(OriginalFolder.PaletteOf("Tech")), png.Palette);
		// Index 1 is the game's transparent colour.
		Assert.Equal(0, png.Alpha[1]);
	}

	[Fact]
	public void Fonts_become_glyph_sheets_with_a_map_of_each_glyph()
	{
		string output = game.NewFolder("fonts");

		// The returned count must match the number of font sizes the fixture provides.
		int count = FontImporter.ImportAll(game.Folder, output);

		Assert.Equal(OriginalFolder.FontSizes.Length, count);
		var font = BitmapFont.Parse(File.ReadAllBytes(Path.Combine(game.Folder, "Data", "pft12")));
		var map = TomlReader.Parse(File.ReadAllText(Path.Combine(output, "fonts", "pft12.toml")));
		// Each font holds a regular and a bold set, and each set has its own table in the map and
		// its own sheet PNG.
		foreach (var (label, set) in new[] { ("regular", font.Regular), ("bold", font.Bold) })
		{
			var table = (Dictionary<string, object>)map[label];
			Assert.Equal(set.First, TomlReader.Int(table, "first"));
			Assert.Equal(set.Last, TomlReader.Int(table, "last"));
			var sheet = PngReader.Read(File.ReadAllBytes(Path.Combine(output, "fonts", TomlReader.String(table, "sheet"))));
			var glyph = set.Glyphs.Single(g => g.Code == 'A');
			var place = TomlReader.Tables(table, "glyph").Single(g => TomlReader.Int(g, "code") == 'A');
			int left = TomlReader.Int(place, "x"), top = TomlReader.Int(place, "y");
			Assert.Equal(glyph.Width, TomlReader.Int(place, "width"));
			// A glyph pixel (x, y) lies at sheet index (top + y) * sheet.Width + left + x; a set
			// bit must be index 1 and a clear bit index 0.
			for (int y = 0; y < glyph.Rows; y++)
				for (int x = 0; x < glyph.Width; x++)
					Assert.Equal(glyph.IsSet(x, y) ? 1 : 0, sheet.Pixels[(top + y) * sheet.Width + left + x]);
		}
	}

	[Fact]
	public void The_upscale_draws_every_picture_again_at_twice_the_size_in_its_palette()
	{
		string output = game.NewFolder("upscale");
		var palettes = ArtImporter.ImportPalettes(game.Folder, output);
		ArtImporter.ImportImageFile(Path.Combine(game.Folder, "Image", "Tech.img"), output, palettes);

		// Only the output folder is read, and 21 counts every PNG from Tech.img, including
		// 5.1.png.
		int made = UpscaleImporter.UpscaleAll(output);

		Assert.Equal(21, made);
		var original = PngReader.Read(File.ReadAllBytes(Path.Combine(output, "art", "tech", "7.png")));
		var doubled = PngReader.Read(File.ReadAllBytes(Path.Combine(output, UpscaleImporter.Folder, "tech", "7.png")));
		Assert.Equal((64, 64), (doubled.Width, doubled.Height));
		Assert.Equal(original.Palette, doubled.Palette);
		// Every pixel takes a colour of its source pixel's 3x3 block.
		for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++)
			{
				// The clamp keeps edge neighbours inside the 32x32 source: for y = 63, y / 2 + 1 =
				// 32 is clamped to 31.
				var near = from dy in new[] { -1, 0, 1 } from dx in new[] { -1, 0, 1 }
					select original.Pixels[Math.Clamp(y / 2 + dy, 0, 31) * 32 + Math.Clamp(x / 2 + dx, 0, 31)];
				Assert.Contains(doubled.Pixels[y * 64 + x], near);
			}
		// The frame's corner stays white.
		Assert.Equal(255, doubled.Pixels[0]);
	}

	[Fact]
	public void The_executables_icon_is_its_largest_of_at_most_256_colours()
	{
		var exe = File.ReadAllBytes(Path.Combine(game.Folder, OriginalFolder.Executable));

		// Read picks the largest image in the icon group with at most 256 colours.
		var icon = ExecutableIcon.Read(exe);

		// The group also lists a 16x16 8-bit image and a 48x48 32-bit one; this is the 32x32 4-bit one.
		Assert.NotNull(icon);
		Assert.Equal((32, 32), (icon.Width, icon.Height));
		// The 4-bit image has 16 colours, and the extra seventeenth entry (index 16) is the
		// transparent one.
		Assert.Equal(17, icon.Palette.Count);
		for (int y = 0; y < 32; y++)
			for (int x = 0; x < 32; x++)
			{
				// IconPixel returns a negative value for a pixel the mask leaves clear.
				int expected = Executable.IconPixel(x, y);
				// A pixel the mask leaves clear takes the extra, fully transparent entry.
				Assert.Equal(expected < 0 ? 16 : expected, icon.Pixels[y * 32 + x]);
			}
		Assert.Equal(0, icon.Alpha[16]);
		Assert.Equal(255, icon.Alpha[5]);

		// Listed as 48x48, the 8-bit image is taken. No index reaches past its 256 colours, so a
		// masked pixel takes an entry that no unmasked pixel uses.
		int entry = exe.AsSpan().IndexOf(new byte[] { 0, 0, 1, 0, 3, 0, 16, 16 }) + 6;
		exe[entry] = exe[entry + 1] = 48;
		var eightBit = ExecutableIcon.Read(exe);
		// The listing decides which image is chosen, but the decoded size stays 16x16.
		Assert.Equal((16, 16), (eightBit.Width, eightBit.Height));
		for (int y = 0; y < 16; y++)
			for (int x = 0; x < 16; x++)
				Assert.Equal(Executable.IconPixel(2 * x, 2 * y) < 0 ? 0 : 255, eightBit.Alpha[eightBit.Pixels[y * 16 + x]]);
	}

	[Fact]
	public void Direction_tables_come_from_the_executable_and_sprite_rows_from_the_combat_pictures()
	{
		var exe = File.ReadAllBytes(Path.Combine(game.Folder, OriginalFolder.Executable));

		// The data goes through ToToml and FromToml, so the check also covers the round trip
		// through the written form.
		var directions = DirectionTables.FromToml(DirectionTables.FromExecutable(exe).ToToml());
		var sprites = SpriteRows.FromToml(SpriteRows.ToToml(SpriteRows.Measure(ResourceFile.Load(Path.Combine(game.Folder, "Image", "Combat.img")))));

		Assert.Equal(Enumerable.Range(0, 360).Select(Executable.Sin), directions.Sin);
		Assert.Equal(Enumerable.Range(0, 360).Select(Executable.Cos), directions.Cos);
		var expected = OriginalFolder.CombatSprites().ToList();
		// Rows maps each sprite id to its last row, and Sizes maps it to its width and height.
		Assert.Equal(expected.ToDictionary(s => s.Id, s => s.LastRow), sprites.Rows);
		Assert.Equal(expected.ToDictionary(s => s.Id, s => (s.Width, s.Height)), sprites.Sizes);
	}

	[Fact]
	public void Movies_go_through_the_ffmpeg_command_and_a_rerun_keeps_them()
	{
		// Without ffmpeg the test fails with this message instead of being skipped.
		Assert.True(game.Ffmpeg is not null, "Debian's ffmpeg is needed (apt-get install ffmpeg)");
		string output = game.NewFolder("movies");
		var log = new StringWriter();

		Assert.True(MovieImporter.ImportAll(game.Folder, output, game.Ffmpeg!, log), log.ToString());

		string movie = Path.Combine(output, MovieImporter.MovieFolder, "Mix_LOGOS.mp4");
		// Bytes 4 to 8 of an MP4 file hold the type of its first box, ftyp.
		Assert.Equal("ftyp"u8.ToArray(), File.ReadAllBytes(movie)[4..8]);
		var index = TomlReader.Parse(File.ReadAllText(Path.Combine(output, MovieImporter.MovieFolder, MovieImporter.MovieIndex)));
		// The index records the .smk file each movie was converted from.
		Assert.Equal("Mix_LOGOS.smk", TomlReader.String(TomlReader.Tables(index, "movie").Single(), "original"));
		var written = File.GetLastWriteTimeUtc(movie);
		Assert.True(MovieImporter.ImportAll(game.Folder, output, game.Ffmpeg!, log));
		// An unchanged write time shows that the second run kept the existing movie and did not
		// convert it again.
		Assert.Equal(written, File.GetLastWriteTimeUtc(movie));
	}

	[Fact]
	public void The_whole_import_refuses_a_folder_that_is_not_the_gog_build_and_leaves_the_output_alone()
	{
		string output = game.NewFolder("refused");
		// This earlier content must still be there after the refused import.
		File.WriteAllText(Path.Combine(output, "kept.txt"), "an earlier import");
		var log = new StringWriter();

		// The parent folder resolves to the game folder inside it.
		bool imported = Importer.Run(game.Root, output, game.Ffmpeg, log);

		Assert.False(imported);
		Assert.Contains("is not the GOG build", log.ToString());
		// The log names each file that differs or is missing by its path inside the game folder.
		Assert.Contains("different: Data/PalData", log.ToString());
		Assert.Contains("missing: _Movie/Colonize.smk", log.ToString());
		Assert.Equal(["kept.txt"], Directory.GetFiles(output).Select(Path.GetFileName));
		// No staging folder is left next to the output.
		Assert.False(Directory.Exists(output + ".importing"));
		// Verifying the game folder directly also reports that it is not the expected build.
		Assert.False(GameInstall.Verify(game.Folder).IsGogBuild);
	}
}
