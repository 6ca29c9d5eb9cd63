using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RockLib.Ark
{
	public class ArkOptions
	{
		public int Version;
		/// <summary>
		/// The key of an encrypted header; none for a plain one.
		/// </summary>
		public int? EncryptionKey;

		public static ArkOptions V3()
		{
			return new ArkOptions { Version = 3 };
		}
	}

	/// <summary>
	/// An ARK archive: a header file (main.hdr) and the part files beside it (main_0.ark, ...).
	/// </summary>
	public class ArkFile
	{
		public string HeaderPath;
		public ArkOptions Options = ArkOptions.V3();
		public ArkFileEntries Entries = new ArkFileEntries();
		public PreparedChangeList PreparedChanges;
		private List<long> _partSizes = new List<long>();

		/// <summary>
		/// An empty archive, to be written at headerPath.
		/// </summary>
		public ArkFile(string headerPath)
		{
			HeaderPath = headerPath;
			PreparedChanges = new PreparedChangeList(this);
		}

		public int PartCount
		{
			get { return _partSizes.Count; }
		}

		public static ArkFile ReadFromHeaderFile(string headerPath)
		{
			ArkFile ark = new ArkFile(headerPath);
			byte[] data = File.ReadAllBytes(headerPath);
			int start = 0;
			if (BitConverter.ToUInt32(data, 0) > 255)
			{
				ark.Options.EncryptionKey = BitConverter.ToInt32(data, 0);
				Crypt(data, 4, ark.Options.EncryptionKey.Value);
				start = 4;
			}
			BinaryReader reader = new BinaryReader(new MemoryStream(data, start, data.Length - start));
			ark.Options.Version = reader.ReadInt32();
			for (int i = reader.ReadInt32(); i > 0; i--) ark._partSizes.Add(reader.ReadUInt32());
			byte[] table = reader.ReadBytes(reader.ReadInt32());
			string[] strings = new string[reader.ReadInt32()];
			for (int i = 0; i < strings.Length; i++)
			{
				int offset = reader.ReadInt32();
				strings[i] = Encoding.Latin1.GetString(table, offset, Array.IndexOf(table, (byte)0, offset) - offset);
			}
			for (int i = reader.ReadInt32(); i > 0; i--)
			{
				uint offset = reader.ReadUInt32();
				string fileName = strings[reader.ReadInt32()], directoryName = strings[reader.ReadInt32()];
				ark.Entries.Add(new ArkFileEntry(ark, directoryName, fileName, offset, reader.ReadUInt32()));
				reader.ReadUInt32();
			}
			return ark;
		}

		/// <summary>
		/// Writes a new one-part archive of the files under the directory whose name contains
		/// the filter.
		/// </summary>
		public static void Create(string directory, string headerPath, string filter, ArkOptions options)
		{
			ArkFile ark = new ArkFile(headerPath);
			foreach (FileEntry entry in FileEntry.ProcessDirectory("", new DirectoryInfo(directory), filter)) ark.PreparedChanges.Add(entry);
			ark.Write(ark, true, options);
		}

		/// <summary>
		/// Applies the prepared changes: patching the part files in place, or rewriting them
		/// (always so with squish, which writes a single part).
		/// </summary>
		public void Write(bool inplace, bool squish, ArkOptions options)
		{
			if (inplace && !squish) WriteInPlace(options);
			else Write(this, squish, options);
		}

		/// <summary>
		/// Writes this archive with its prepared changes as the target's header and part files.
		/// Each kept entry stays in its part, new ones go to the last part.
		/// </summary>
		public void Write(ArkFile target, bool squish, ArkOptions options)
		{
			List<Tuple<AbstractEntry, int>> plan = Plan();
			int partCount = squish ? 1 : Math.Max(1, PartCount);
			List<long> sizes = new List<long>();
			ArkFileEntries written = new ArkFileEntries();
			for (int part = 0; part < partCount; part++)
			{
				long partStart = sizes.Sum();
				using (FileStream output = File.Create(target.GetPartPath(part) + ".tmp"))
				{
					foreach (Tuple<AbstractEntry, int> item in plan.Where(item => squish || item.Item2 == part))
					{
						long offset = output.Position;
						using (Stream input = item.Item1.OpenReadStream()) input.CopyTo(output);
						written.Add(new ArkFileEntry(target, item.Item1.DirectoryName, item.Item1.FileName, partStart + offset, output.Position - offset));
					}
					sizes.Add(output.Length);
				}
			}
			for (int part = 0; part < Math.Max(partCount, target.PartCount); part++)
			{
				if (part < partCount) File.Move(target.GetPartPath(part) + ".tmp", target.GetPartPath(part), true);
				else File.Delete(target.GetPartPath(part));
			}
			target._partSizes = sizes;
			target.Entries = written;
			target.Options = options;
			target.WriteHeader();
		}

		/// <summary>
		/// New data that fits in the place of the entry it replaces overwrites it, other new
		/// data is appended to the last part; deleted entries just leave the header.
		/// </summary>
		private void WriteInPlace(ArkOptions options)
		{
			if (PartCount == 0) _partSizes.Add(0);
			ArkFileEntries written = new ArkFileEntries();
			foreach (Tuple<AbstractEntry, int> item in Plan())
			{
				ArkFileEntry kept = item.Item1 as ArkFileEntry;
				if (kept != null && kept.Ark == this)
				{
					written.Add(kept);
					continue;
				}
				MemoryStream data = new MemoryStream();
				using (Stream input = item.Item1.OpenReadStream()) input.CopyTo(data);
				ArkFileEntry replaced = Find(item.Item1.Name);
				int part = PartCount - 1;
				long offset = GetPartStart(part) + _partSizes[part];
				if (replaced != null && data.Length <= replaced.Length)
				{
					part = replaced.Part;
					offset = replaced.Offset;
				}
				else
				{
					_partSizes[part] += data.Length;
				}
				using (FileStream output = new FileStream(GetPartPath(part), FileMode.OpenOrCreate, FileAccess.Write))
				{
					output.Position = offset - GetPartStart(part);
					data.WriteTo(output);
				}
				written.Add(new ArkFileEntry(this, item.Item1.DirectoryName, item.Item1.FileName, offset, data.Length));
			}
			Entries = written;
			Options = options;
			WriteHeader();
		}

		/// <summary>
		/// The entries to write, each with its part: the kept and replacing entries in the
		/// archive's order, then the new ones in the last part.
		/// </summary>
		private List<Tuple<AbstractEntry, int>> Plan()
		{
			List<Tuple<AbstractEntry, int>> plan = new List<Tuple<AbstractEntry, int>>();
			AbstractEntry change;
			foreach (ArkFileEntry entry in Entries)
			{
				if (!PreparedChanges.Changes.TryGetValue(entry.Name, out change)) plan.Add(Tuple.Create((AbstractEntry)entry, entry.Part));
				else if (change != null) plan.Add(Tuple.Create(change, entry.Part));
			}
			foreach (AbstractEntry entry in PreparedChanges.Changes.Values)
				if (entry != null && Find(entry.Name) == null) plan.Add(Tuple.Create(entry, Math.Max(0, PartCount - 1)));
			return plan;
		}

		internal ArkFileEntry Find(string name)
		{
			return Entries.Find(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		internal long GetPartStart(int part)
		{
			return _partSizes.Take(part).Sum();
		}

		/// <summary>
		/// main.hdr has main_0.ark, main_1.ark, ...; MAIN.HDR has MAIN_0.ARK, ...
		/// </summary>
		internal string GetPartPath(int part)
		{
			string extension = Path.GetExtension(HeaderPath);
			return Path.Combine(Path.GetDirectoryName(HeaderPath), Path.GetFileNameWithoutExtension(HeaderPath) + "_" + part + (extension == extension.ToUpperInvariant() ? ".ARK" : ".ark"));
		}

		private void WriteHeader()
		{
			MemoryStream table = new MemoryStream();
			List<int> stringOffsets = new List<int>();
			Dictionary<string, int> stringIndexes = new Dictionary<string, int>();
			Func<string, int> indexOf = text =>
			{
				int index;
				if (stringIndexes.TryGetValue(text, out index)) return index;
				stringOffsets.Add((int)table.Length);
				table.Write(Encoding.Latin1.GetBytes(text + "\0"));
				return stringIndexes[text] = stringOffsets.Count - 1;
			};
			MemoryStream entries = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(entries);
			foreach (ArkFileEntry entry in Entries)
			{
				writer.Write((uint)entry.Offset);
				writer.Write(indexOf(entry.FileName));
				writer.Write(indexOf(entry.DirectoryName));
				writer.Write((uint)entry.Length);
				writer.Write(0);
			}
			MemoryStream header = new MemoryStream();
			writer = new BinaryWriter(header);
			writer.Write(Options.Version);
			writer.Write(PartCount);
			foreach (long size in _partSizes) writer.Write((uint)size);
			writer.Write((int)table.Length);
			table.WriteTo(header);
			writer.Write(stringOffsets.Count);
			foreach (int offset in stringOffsets) writer.Write(offset);
			writer.Write(Entries.Count);
			entries.WriteTo(header);
			byte[] data = header.ToArray();
			if (Options.EncryptionKey.HasValue)
			{
				data = BitConverter.GetBytes(Options.EncryptionKey.Value).Concat(data).ToArray();
				Crypt(data, 4, Options.EncryptionKey.Value);
			}
			File.WriteAllBytes(HeaderPath, data);
		}

		/// <summary>
		/// XORs each byte from start on with the low byte of the key, advanced first by one step
		/// of the Park-Miller minimal standard generator (Schrage's method).
		/// </summary>
		private static void Crypt(byte[] data, int start, int key)
		{
			for (int i = start; i < data.Length; i++)
			{
				key = 16807 * (key % 127773) - 2836 * (key / 127773);
				if (key <= 0) key += int.MaxValue;
				data[i] ^= (byte)key;
			}
		}
	}
}
