/*
 * Turns a string into a QR symbol matrix at error-correction level M. It uses alphanumeric mode
 * when every character is in the 45-symbol set and UTF-8 byte mode otherwise. Encode picks the
 * smallest version that holds the bit stream, builds and pads the data codewords, adds
 * Reed-Solomon parity per block from the GF(256) tables filled by the static constructor, and
 * interleaves the blocks. Function patterns are drawn first so that data placement skips every
 * cell flagged in the shared isFunction grid. All eight masks are scored on copies, and the winner
 * is applied with its format bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Priritro.Core.Sync;

/// <summary>
/// Generateur QR code autonome (norme ISO 18004, modele 2) : octets UTF-8 en correction
/// d'erreur niveau M, versions 1 a <see cref="MaximumVersion"/> (largeur 21 a 57 modules),
/// les 8 masques evalues par la regle de penalite normalisee.
/// Sert a afficher le code d'invitation d'organisation sans dependance QR externe
/// (pas de supply chain ajoutee). Sortie : matrice de booleens, le rendu est un detail du client.
/// </summary>
public static class QrCode
{
	/// <summary>A version 10 a largeur maximale de 57 modules.</summary>
	public const int MaximumVersion = 10;
	/// <summary>
	/// A character's index in this string is its alphanumeric value, 0 to 44; a pair packs as
	/// first*45+second in 11 bits, so "AB" gives 10*45+11 = 461, and the largest pair, 2024, still
	/// fits below 2048.
	/// </summary>
	private const string AlphanumericSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

	/// <summary>
	/// True for texts on the QR alphanumeric alphabet (uppercase letters, digits, nine
	/// symbols, space): 5.5 bits per character instead of 8 — a 36-character invite code
	/// barely exceeds version 1 versus version 3 in byte mode.
	/// </summary>
	public static bool IsAlphanumeric(string text) =>
		text.Length > 0 && text.All(c => AlphanumericSet.Contains(c));

	/// <summary>
	/// One row per version, indexed by version-1: parity bytes per block, then block count and data
	/// bytes per block for each of two groups; version 8 has two blocks of 38 and two of 39 data
	/// bytes, 154 data codewords.
	/// </summary>
	private static readonly (int CorrectionPerBlock, int BlocksG1, int DataG1, int BlocksG2, int DataG2)[] LevelM =
	[
		(10, 1, 16, 0, 0), (16, 1, 28, 0, 0), (26, 1, 44, 0, 0), (18, 2, 32, 0, 0), (24, 2, 43, 0, 0),
		(16, 4, 27, 0, 0), (18, 4, 31, 0, 0), (22, 2, 38, 2, 39), (22, 3, 36, 2, 37), (26, 4, 43, 1, 44),
	];

	// Centres des motifs d'alignement, par version (annexe E).
	private static readonly int[][] AlignmentCenters =
	[
		[],
		[6, 18], [6, 22], [6, 26], [6, 30], [6, 34],
		[6, 22, 38], [6, 24, 42], [6, 26, 46], [6, 28, 50],
	];

	/// <summary>Encode le texte (UTF-8) et retourne la matrice de modules, true = noir.</summary>
	public static Matrix Encode(string text, int? forcedMask = null)
	{
		var alphanumeric = IsAlphanumeric(text);
		// Alphanumeric mode encodes straight from text, so no byte array is built.
		var bytes = alphanumeric ? [] : Encoding.UTF8.GetBytes(text);
		var version = 0;
		// The loop stops at the first version that fits, so the smallest wins; version stays 0
		// when none of the ten does.
		for (var candidate = 1; candidate <= MaximumVersion && version == 0; candidate++)
		{
			var capacity = DataCodewords(candidate) * 8;
			// 4 mode bits, the length field, then 11 bits per pair plus 6 for an odd last
			// character, or 8 per byte; 36 alphanumeric characters need 4+9+198 = 211 bits, over
			// version 1's 128 but within version 2's 224, while an empty string falls to byte mode
			// and needs 12 bits.
			var needed = 4 + CountBits(candidate, alphanumeric) +
				(alphanumeric ? text.Length / 2 * 11 + text.Length % 2 * 6 : bytes.Length * 8);
			if (needed <= capacity)
			{
				version = candidate;
			}
		}
		if (version == 0)
		{
			throw new ArgumentException("Texte trop long pour ce QR code.", nameof(text));
		}

		var codewords = Interleave(DataCodewordsFor(text, bytes, alphanumeric, version), version);
		// Four modules per version: 21 at version 1, 57 at version 10.
		var size = 17 + 4 * version;
		var modules = new bool[size, size];
		var isFunction = new bool[size, size];
		// Must come before PlaceData so the data path skips finder, timing, alignment, format and
		// version cells.
		DrawFunctionPatterns(modules, isFunction, version);
		PlaceData(modules, isFunction, codewords);

		var bestMask = 0;
		if (forcedMask is int maskOverride)
		{
			// A forced mask skips scoring and is written into the format bits as given.
			bestMask = maskOverride;
		}
		else
		{
			var bestPenalty = int.MaxValue;
			for (var mask = 0; mask < 8; mask++)
			{
				// Each trial starts from a copy of the unmasked grid, so masks never stack; format
				// bits are drawn because they count in the score too.
				var trial = (bool[,])modules.Clone();
				ApplyMask(trial, isFunction, mask);
				DrawFormat(trial, mask);
				var penalty = Penalty(trial);
				// Strict comparison keeps the lowest-numbered mask on equal penalties.
				if (penalty < bestPenalty)
				{
					bestPenalty = penalty;
					bestMask = mask;
				}
			}
		}
		ApplyMask(modules, isFunction, bestMask);
		DrawFormat(modules, bestMask);
		return new Matrix(modules, version, bestMask);
	}

	private static int TotalCodewords(int version)
	{
		var info = LevelM[version - 1];
		// Data plus parity over all blocks; version 1 gives 1*10+16 = 26.
		return (info.BlocksG1 + info.BlocksG2) * info.CorrectionPerBlock +
			info.BlocksG1 * info.DataG1 + info.BlocksG2 * info.DataG2;
	}

	private static int DataCodewords(int version)
	{
		var info = LevelM[version - 1];
		return info.BlocksG1 * info.DataG1 + info.BlocksG2 * info.DataG2;
	}

	/// <summary>
	/// Length-field width: 9 bits alphanumeric or 8 for bytes through version 9, 11 or 16 at
	/// version 10.
	/// </summary>
	private static int CountBits(int version, bool alphanumeric) =>
		version <= 9 ? (alphanumeric ? 9 : 8) : (alphanumeric ? 11 : 16);

	private static byte[] DataCodewordsFor(string text, byte[] bytes, bool alphanumeric, int version)
	{
		var bits = new List<bool>();
		// Appends the low count bits of value, most significant first.
		void Append(int value, int count)
		{
			for (var i = count - 1; i >= 0; i--)
			{
				bits.Add(((value >> i) & 1) != 0);
			}
		}
		if (alphanumeric)
		{
			Append(0b0010, 4);
			Append(text.Length, CountBits(version, true));
			for (var i = 0; i + 1 < text.Length; i += 2)
			{
				Append(AlphanumericSet.IndexOf(text[i]) * 45 + AlphanumericSet.IndexOf(text[i + 1]), 11);
			}
			if (text.Length % 2 == 1)
			{
				Append(AlphanumericSet.IndexOf(text[^1]), 6);
			}
		}
		else
		{
			Append(0b0100, 4);
			Append(bytes.Length, CountBits(version, false));
			foreach (var value in bytes)
			{
				Append(value, 8);
			}
		}
		var capacity = DataCodewords(version) * 8;
		// Terminator of up to four zero bits, shortened when the stream is within four bits of
		// capacity; it never goes negative because the chosen version already fits the stream.
		Append(0, Math.Min(4, capacity - bits.Count));
		// Zero bits up to the next byte boundary.
		while (bits.Count % 8 != 0)
		{
			bits.Add(false);
		}
		var codewords = new List<byte>();
		for (var i = 0; i < bits.Count; i += 8)
		{
			var value = 0;
			for (var j = 0; j < 8; j++)
			{
				value = (value << 1) | (bits[i + j] ? 1 : 0);
			}
			codewords.Add((byte)value);
		}
		// Remaining data codewords alternate 0xEC then 0x11, flipping pad after each addition,
		// until the version's data capacity is filled.
		for (var pad = 0; codewords.Count < DataCodewords(version); pad ^= 1)
		{
			codewords.Add(pad == 0 ? (byte)0xEC : (byte)0x11);
		}
		return [.. codewords];
	}

	/// <summary>Découpe en blocs, ajoute la correction d'erreur et entrelace (octets de la spec).</summary>
	private static byte[] Interleave(byte[] data, int version)
	{
		var info = LevelM[version - 1];
		var degree = info.CorrectionPerBlock;
		var groupOneBlocks = info.BlocksG1;
		var groupOneData = info.DataG1;
		var groupTwoData = info.DataG2;
		var blockCount = info.BlocksG1 + info.BlocksG2;

		var dataBlocks = new List<byte[]>();
		var correction = new List<byte[]>();
		var offset = 0;
		for (var i = 0; i < blockCount; i++)
		{
			// The first BlocksG1 blocks take DataG1 bytes and the rest DataG2, consumed in order,
			// so the slices add up to DataCodewords.
			var dataLength = i < groupOneBlocks ? groupOneData : groupTwoData;
			var block = data.AsSpan(offset, dataLength).ToArray();
			offset += dataLength;
			dataBlocks.Add(block);
			correction.Add(ReedSolomon(block, degree));
		}
		var result = new List<byte>(TotalCodewords(version));
		// Data bytes are taken column by column across blocks; for version 8 the last round, index
		// 38, reaches only the two 39-byte blocks because shorter blocks are skipped.
		for (var i = 0; i < Math.Max(groupOneData, groupTwoData); i++)
		{
			foreach (var block in dataBlocks)
			{
				if (i < block.Length)
				{
					result.Add(block[i]);
				}
			}
		}
		// Parity follows, also column by column; every parity block has exactly degree bytes.
		for (var i = 0; i < degree; i++)
		{
			foreach (var block in correction)
			{
				result.Add(block[i]);
			}
		}
		return [.. result];
	}

	// Arithmetique GF(256), polynome 0x11D.
	private static readonly byte[] Exp = new byte[512];
	/// <summary>
	/// Log inverts Exp for nonzero values; Multiply tests for zero before reading it.
	/// </summary>
	private static readonly byte[] Log = new byte[256];

	static QrCode()
	{
		var value = 1;
		for (var i = 0; i < 255; i++)
		{
			Exp[i] = (byte)value;
			Log[value] = (byte)i;
			value <<= 1;
			// Doubling past 8 bits reduces by 0x11D, keeping value between 1 and 255.
			if (value >= 256)
			{
				value ^= 0x11D;
			}
		}
		// Exp repeats past 255 so Log[a]+Log[b], at most 508, indexes directly without reducing
		// modulo 255.
		for (var i = 255; i < 512; i++)
		{
			Exp[i] = Exp[i - 255];
		}
	}

	private static byte Multiply(byte a, byte b) =>
		a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

	/// <summary>
	/// Returns the remainder of data times x^degree divided by the generator, which is the block's
	/// parity.
	/// </summary>
	private static byte[] ReedSolomon(byte[] data, int degree)
	{
		// generator holds the product of (x - 2^i) for i below degree, highest remaining term
		// first with the leading 1 implicit; each outer pass multiplies in one more factor.
		var generator = new byte[degree];
		generator[degree - 1] = 1;
		byte root = 1;
		for (var i = 0; i < degree; i++)
		{
			for (var j = 0; j < degree; j++)
			{
				generator[j] = Multiply(generator[j], root);
				if (j + 1 < degree)
				{
					generator[j] ^= generator[j + 1];
				}
			}
			root = Multiply(root, 2);
		}
		var result = new byte[degree];
		foreach (var value in data)
		{
			// Shift-register division: incoming byte XOR top remainder byte gives the factor, the
			// remainder shifts one place, and factor times generator is folded back in.
			var factor = (byte)(value ^ result[0]);
			Array.Copy(result, 1, result, 0, degree - 1);
			result[degree - 1] = 0;
			for (var j = 0; j < degree; j++)
			{
				result[j] ^= Multiply(generator[j], factor);
			}
		}
		return result;
	}

	private static void Set(bool[,] modules, bool[,] isFunction, int row, int column, bool dark)
	{
		modules[row, column] = dark;
		isFunction[row, column] = true;
	}

	private static void DrawFunctionPatterns(bool[,] modules, bool[,] isFunction, int version)
	{
		var size = modules.GetLength(0);
		// Timing lines on row 6 and column 6, dark on even indices; the finders drawn next
		// overwrite the stretches near the corners.
		for (var i = 0; i < size; i++)
		{
			Set(modules, isFunction, 6, i, i % 2 == 0);
			Set(modules, isFunction, i, 6, i % 2 == 0);
		}
		// Finders at the three corners other than bottom-right; the 9x9 area, clipped to the grid,
		// includes the light separator at distance 4 and a light ring at distance 2.
		foreach (var (cx, cy) in new[] { (3, 3), (3, size - 4), (size - 4, 3) })
		{
			for (var dy = -4; dy <= 4; dy++)
			{
				for (var dx = -4; dx <= 4; dx++)
				{
					var x = cx + dx;
					var y = cy + dy;
					if (x >= 0 && y >= 0 && x < size && y < size)
					{
						var distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
						Set(modules, isFunction, y, x, distance != 2 && distance != 4);
					}
				}
			}
		}
		var centers = AlignmentCenters[version - 1];
		foreach (var cy in centers)
		{
			foreach (var cx in centers)
			{
				// Skips the three centre combinations that would land on finders; version 1 has no
				// centres.
				if ((cy == 6 && cx == 6) || (cy == 6 && cx == centers[^1]) || (cy == centers[^1] && cx == 6))
				{
					continue;
				}
				for (var dy = -2; dy <= 2; dy++)
				{
					for (var dx = -2; dx <= 2; dx++)
					{
						// Dark border and centre, light ring at distance 1.
						Set(modules, isFunction, cy + dy, cx + dx, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
					}
				}
			}
		}
		// Reserves the format cells as light function cells before the mask is known.
		DrawFormat(modules, 0, reserveOnly: true, isFunction);
		// Dark module at column 8, eight rows from the bottom.
		Set(modules, isFunction, size - 8, 8, true);
		// Informations de version (requises a partir de la version 7) : 18 modules codes BCH(18,6).
		if (version >= 7)
		{
			var remainder = version;
			for (var i = 0; i < 12; i++)
			{
				// 12-bit BCH remainder of the 6-bit version: twelve shifts, reducing by 0x1F25
				// whenever the shifted value reaches bit 12.
				remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
			}
			var versionBits = (version << 12) | remainder;
			for (var i = 0; i < 18; i++)
			{
				var bit = ((versionBits >> i) & 1) != 0;
				// Bit i goes to row i/3, column size-11+i%3 near the top-right, and the transposed
				// copy near the bottom-left.
				var column = size - 11 + i % 3;
				var row = i / 3;
				Set(modules, isFunction, row, column, bit);
				Set(modules, isFunction, column, row, bit);
			}
		}
	}

	/// <summary>
	/// Writes the real bits for a chosen mask without touching isFunction.
	/// </summary>
	private static void DrawFormat(bool[,] modules, int mask) =>
		DrawFormat(modules, mask, reserveOnly: false, isFunction: null);

	private static void DrawFormat(bool[,] modules, int mask, bool reserveOnly, bool[,]? isFunction)
	{
		var size = modules.GetLength(0);
		// Format = niveau (M = 0b00) + masque sur 5 bits, BCH(15,5), masque 0x5412.
		var data = (0b00 << 3) | mask;
		var remainder = data;
		for (var i = 0; i < 10; i++)
		{
			// 10-bit BCH remainder of the 5-bit level-and-mask value; level M adds zeros, so the
			// mask alone sets data.
			remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
		}
		var bits = ((data << 10) | remainder) ^ 0x5412;
		// In reserve mode every bit reads as light.
		bool Bit(int j) => !reserveOnly && ((bits >> j) & 1) != 0;
		void Put(int row, int column, int index)
		{
			modules[row, column] = Bit(index);
			if (isFunction != null)
			{
				isFunction[row, column] = true;
			}
		}
		// Bits d'abord le long d'un coin, puis dupliques pres des autres coins.
		for (var i = 0; i <= 5; i++)
		{
			// First copy: column 8 rows 0 to 5, then (7,8), (8,8), (8,7), then row 8 columns 5 to
			// 0, stepping around the timing cells at index 6.
			Put(i, 8, i);
		}
		Put(7, 8, 6);
		Put(8, 8, 7);
		Put(8, 7, 8);
		for (var i = 9; i < 15; i++)
		{
			Put(8, 14 - i, i);
		}
		// Second copy: bits 0 to 7 leftward along row 8 from the right edge, bits 8 to 14 down
		// column 8 over the last seven rows.
		for (var i = 0; i < 8; i++)
		{
			Put(8, size - 1 - i, i);
		}
		for (var i = 8; i < 15; i++)
		{
			Put(size - 15 + i, 8, i);
		}
		if (!reserveOnly)
		{
			// Keeps the dark module set on every format draw.
			modules[size - 8, 8] = true;
		}
	}

	private static void PlaceData(bool[,] modules, bool[,] isFunction, byte[] codewords)
	{
		var size = modules.GetLength(0);
		var bitIndex = 0;
		var totalBits = codewords.Length * 8;
		// Columns are walked right to left in pairs; column 6 is the vertical timing line, so from
		// there the pairs shift one left to 5/4, 3/2 and 1/0.
		for (var column = size - 1; column >= 1; column -= 2)
		{
			if (column == 6)
			{
				column = 5;
			}
			for (var vertical = 0; vertical < size; vertical++)
			{
				for (var pair = 0; pair < 2; pair++)
				{
					var cx = column - pair;
					// Direction alternates per pair: at version 1, column 20 goes up, 18 down, and
					// so on to 8 up, 5 down, 3 up, 1 down.
					var up = ((column + 1) & 2) == 0;
					var cy = up ? size - 1 - vertical : vertical;
					// Function cells are skipped without consuming a bit; cells left after the
					// last codeword stay light before masking.
					if (isFunction[cy, cx] || bitIndex >= totalBits)
					{
						continue;
					}
					// Codeword bits are read most significant first.
					modules[cy, cx] = (((codewords[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0);
					bitIndex++;
				}
			}
		}
	}

	private static bool MaskBit(int mask, int row, int column) => mask switch
	{
		0 => (row + column) % 2 == 0,
		1 => row % 2 == 0,
		2 => column % 3 == 0,
		3 => (row + column) % 3 == 0,
		4 => (row / 2 + column / 3) % 2 == 0,
		5 => (row * column) % 2 + (row * column) % 3 == 0,
		6 => ((row * column) % 2 + (row * column) % 3) % 2 == 0,
		_ => ((row + column) % 2 + (row * column) % 3) % 2 == 0,
	};

	private static void ApplyMask(bool[,] modules, bool[,] isFunction, int mask)
	{
		var size = modules.GetLength(0);
		for (var row = 0; row < size; row++)
		{
			for (var column = 0; column < size; column++)
			{
				// Only data cells flip.
				if (!isFunction[row, column] && MaskBit(mask, row, column))
				{
					modules[row, column] = !modules[row, column];
				}
			}
		}
	}

	/// <summary>
	/// Lower is better; every module, function patterns included, is scored.
	/// </summary>
	private static int Penalty(bool[,] modules)
	{
		var size = modules.GetLength(0);
		var penalty = 0;
		for (var axis = 0; axis < 2; axis++)
		{
			for (var outer = 0; outer < size; outer++)
			{
				// Rule 1: each run of five or more same-coloured modules scores 3 plus one per
				// extra, so a run of 7 adds 5; the check after the inner loop catches runs
				// reaching the edge.
				var run = 1;
				for (var inner = 1; inner < size; inner++)
				{
					var same = axis == 0
						? modules[outer, inner] == modules[outer, inner - 1]
						: modules[inner, outer] == modules[inner - 1, outer];
					if (same)
					{
						run++;
					}
					else
					{
						if (run >= 5)
						{
							penalty += 3 + (run - 5);
						}
						run = 1;
					}
				}
				if (run >= 5)
				{
					penalty += 3 + (run - 5);
				}
			}
		}
		for (var row = 0; row + 1 < size; row++)
		{
			for (var column = 0; column + 1 < size; column++)
			{
				// Rule 2: each single-colour 2x2 square adds 3, overlaps counted separately, so a
				// 3x3 block adds 12.
				if (modules[row, column] == modules[row, column + 1]
					&& modules[row, column] == modules[row + 1, column]
					&& modules[row, column] == modules[row + 1, column + 1])
				{
					penalty += 3;
				}
			}
		}
		// Rule 3: dark-light-dark-dark-dark-light-dark beside four light modules, on either side,
		// adds 40 per occurrence in rows and columns.
		bool[] finderOne = [true, false, true, true, true, false, true, false, false, false, false];
		bool[] finderTwo = [false, false, false, false, true, false, true, true, true, false, true];
		for (var axis = 0; axis < 2; axis++)
		{
			for (var outer = 0; outer < size; outer++)
			{
				for (var start = 0; start + 11 <= size; start++)
				{
					var match1 = true;
					var match2 = true;
					for (var i = 0; i < 11 && (match1 || match2); i++)
					{
						var value = axis == 0 ? modules[outer, start + i] : modules[start + i, outer];
						match1 &= value == finderOne[i];
						match2 &= value == finderTwo[i];
					}
					if (match1)
					{
						penalty += 40;
					}
					if (match2)
					{
						penalty += 40;
					}
				}
			}
		}
		var dark = modules.Cast<bool>().Count(m => m);
		var total = size * size;
		// Rule 4: each full 5% step of dark share away from 50%, beyond the first, adds 10; at
		// version 1 with 250 of 441 dark, |5000-4410| = 590, (590+440)/441 = 2, minus 1 gives 10
		// points.
		var imbalance = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
		return penalty + Math.Max(imbalance, 0) * 10;
	}

	/// <summary>Matrice de modules (true = noir), choix de version et masque final.</summary>
	public sealed class Matrix(bool[,] modules, int version, int mask)
	{
		/// <summary>
		/// Holds the passed grid without copying; the indexer gives read-only access.
		/// </summary>
		private readonly bool[,] cells = modules;
		public int Size => cells.GetLength(0);
		public int Version { get; } = version;
		public int Mask { get; } = mask;
		public bool this[int row, int column] => cells[row, column];
	}
}
